using System.Threading;
using System.Threading.Tasks;
using Core.Monads;
using SqlConformance.Library.SqlConformance;

namespace SqlConformance.Library.Repairs
{
    /// <summary>
    /// A text that repairs and renames edit: Reset takes a snapshot, GetText and SetText read and
    /// record edits against it, and Update or UpdateAsync writes them all at once.
    /// </summary>
    public interface IRepairTarget
    {
        void Reset();

        string GetText(Segment segment);

        void SetText(Segment segment, string text);

        void Update();

        Task<ICompletion<Unit>> UpdateAsync(CancellationToken token);
    }
}
