using System;
using Core.Monads;
using static Microsoft.VisualStudio.Shell.ThreadHelper;
using Task = System.Threading.Tasks.Task;

namespace TSqlCop.Ssms
{
    /// <summary>
    /// Registered through CommandRegistrar as the second command; the documents are captured in
    /// Initialize, after Register.
    /// </summary>
    public class RepairDocumentCommand : BaseCommand<SqlPackage>
    {
        protected IMaybe<SqlDocuments> anySqlDocuments;

        public override void Initialize()
        {
            base.Initialize();

            anySqlDocuments = package.AnySqlDocuments;
        }

        public override void Execute(object sender, EventArgs e)
        {
            ThrowIfNotOnUIThread("Execute");

            if (anySqlDocuments.If(out var sqlDocuments))
                Task.Run(() => sqlDocuments.RepairActiveDocumentAsync());
        }
    }
}
