/*
 * Holds the outcome of one analysis: the SQL container, the document, its non-conformance markers
 * and statements, and a check limit taken from configuration. The count and first message read
 * through to the container. Merge passes another result's non-conformances and statements to this
 * result's own Merge calls and leaves the document and markers as they are.
 */
using Core.Monads;
using SqlConformance.Library.SqlContainment;
using System.Runtime.CompilerServices;
using static Core.Monads.MonadFunctions;
using static Core.Monads.MonadExtensions;

namespace TSqlCop.Ssms
{
	public class AnalysisData
	{
		public AnalysisData(SqlContainer sqlContainer, IDocument document, NonConformanceMarkers nonConformanceMarkers, Statements statements) {

			SqlContainer = sqlContainer;
			Document = document;
			NonConformanceMarkers = nonConformanceMarkers;
			Statements = statements;
			// The predicate keeps only a positive limit, so a configured 5 is kept and 0 or a
			// negative value leaves CheckLimit empty.
			CheckLimit = sqlContainer.Configuration.CheckLimit.SomeIf(cl => cl > 0);

		}

		public SqlContainer SqlContainer { get; }
		public IDocument Document { get; }

		public NonConformanceMarkers NonConformanceMarkers { get; }
		public Statements Statements { get; }

		public int NonConformancesCount => SqlContainer.NonConformances.NonConformancesCount;

		public string FirstNonConformanceMessage => SqlContainer.NonConformances.FirstNonConformanceMessage;

		public bool RaiseEvent { get; set; }

		public IMaybe<int> CheckLimit { get; }
		public void Merge(AnalysisData otherAnalysisData)
		{
			SqlContainer.NonConformances.Merge(otherAnalysisData.SqlContainer.NonConformances);
			Statements.Merge(otherAnalysisData.Statements);
		}
	}
}
