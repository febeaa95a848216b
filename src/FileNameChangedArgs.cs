/*
 * Event data holding a document's old and new file names exactly as given to the constructor.
 */
using System;

using Core.Computers;
using Core.Monads;

namespace TSqlCop.Ssms {

    public class FileNameChangedArgs : EventArgs {

        public FileNameChangedArgs(string oldFileName, string newFileName)
        {

            OldFileName = oldFileName;
            NewFileName = newFileName;

        }

        public string OldFileName { get; }
        public string NewFileName { get; }

    }
}
