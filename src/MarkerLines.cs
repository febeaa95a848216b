/*
 * An empty class with only a public parameterless constructor.
 */
using Microsoft.VisualStudio.TextManager.Interop;

namespace TSqlCop.Ssms {
    public class MarkerLines {
        public MarkerLines(){}
    }
}
