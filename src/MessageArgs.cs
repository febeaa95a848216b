/*
 * Event data holding a message text and, optionally, the document whose errors are to be cleared.
 */
using System;
using Core.Computers;
using Core.Monads;

namespace TSqlCop.Ssms {
    public class MessageArgs : EventArgs {

        public MessageArgs(string message, IMaybe<IDocument> documentForClearingErrors)
        {

            Message = message;
            DocumentForClearingErrors = documentForClearingErrors;

        }

        public string Message { get; }
        public IMaybe<IDocument> DocumentForClearingErrors { get; }
    }
}
