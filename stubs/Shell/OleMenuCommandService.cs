// Stands in for Microsoft.VisualStudio.Shell.OleMenuCommandService: the package's menu commands,
// which the IDE finds by command set and id and invokes.
using System;
using System.ComponentModel.Design;

namespace Microsoft.VisualStudio.Shell
{
    public class OleMenuCommandService : MenuCommandService
    {
        public OleMenuCommandService(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }
    }
}
