using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Monads;
using SqlConformance.Library.SqlConformance;
using SqlConformance.Library.SqlContainment;
using static Core.Monads.MonadFunctions;

namespace SqlConformance.Library.Repairs
{
    /// <summary>
    /// Repairs the findings that can be repaired: keywords are written in upper case.
    /// </summary>
    public static class Repair
    {
        /// <summary>
        /// The findings' segments must match the target's text at Reset. Cancelled when the token is;
        /// interrupted with the exception on a failure.
        /// </summary>
        public static async Task<ICompletion<Unit>> ProcessAsync(SqlContainer sqlContainer, IRepairTarget target,
            CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return cancelled<Unit>();
            }

            try
            {
                target.Reset();
                foreach (var nonConformance in sqlContainer.NonConformances)
                {
                    if (nonConformance.Type == ConfigurationType.KeywordCase)
                    {
                        var segment = nonConformance.Segment;
                        target.SetText(segment, target.GetText(segment).ToUpperInvariant());
                    }
                }

                return await target.UpdateAsync(token);
            }
            catch (OperationCanceledException)
            {
                return cancelled<Unit>();
            }
            catch (Exception exception)
            {
                return interrupted<Unit>(exception);
            }
        }
    }
}
