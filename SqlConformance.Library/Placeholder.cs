namespace SqlConformance.Library { internal static class Placeholder { } }
