/*
 * Menu command that renames the object in the active SQL document through the package's
 * SqlDocuments.
 */
using System;
using Core.Monads;
using Microsoft.VisualStudio.Shell;

namespace TSqlCop.Ssms
{
    public class RenameCommand : BaseCommand<SqlPackage>
    {
        public override void Initialize()
        {
            base.Initialize();
            
            // The maybe is read once here, so if it is empty at this point, Execute does nothing
            // later.
            anySqlDocuments = package.AnySqlDocuments;
        }
        public override void Execute(object sender, EventArgs e)
        {
            // Throws when called off the UI thread, before any document is touched.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

            if (anySqlDocuments.If(out var sqlDocuments))
            {
                sqlDocuments.RenameObjectOnActiveDocument();
            }
        }
        protected IMaybe<SqlDocuments> anySqlDocuments;
    }
}
