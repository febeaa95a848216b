namespace Microsoft.VisualStudio.Shell { internal static class Placeholder { } }
