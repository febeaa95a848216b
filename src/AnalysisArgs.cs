using System;
using System.Runtime.CompilerServices;

namespace TSqlCop.Ssms {

	/// <summary>
	///     Encapsulates an Analysis triggered action.
	/// </summary>
	public class AnalysisArgs : EventArgs {

		/// <summary>
		///     Initializes a new instance of the <see cref="AnalysisArgs" /> class.
		/// </summary>
		/// <param name="analysisData">The analysis data.</param>
		/// <param name="elapsed">The elapsed time.</param>
		public AnalysisArgs(AnalysisData analysisData, TimeSpan elapsed) {
			// Both values are fixed at construction, so a handler sees the analysis result and its
			// duration as one snapshot.
			AnalysisData = analysisData;
			Elapsed = elapsed;
		}

		/// <summary>
		///     Gets the analysis data.
		/// </summary>
		/// <value>
		///     The analysis data.
		/// </value>
		public AnalysisData AnalysisData { get; }

		/// <summary>
		///     Gets the elapsed time of the analysis.
		/// </summary>
		/// <value>
		///     The elapsed time of the analysis.
		/// </value>
		public TimeSpan Elapsed { get; }
	}
}
