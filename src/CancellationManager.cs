/*
 * Keeps one CancellationTokenSource per file name in a static table, with a shared entry under the
 * key "ui". Create and Restart store a fresh source for a name, Cancel signals the stored one,
 * IsCancelled reports it, and Dispose removes it. Callers must pass the same name through these
 * calls for them to act on one source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading;
using Core.Collections;
using Microsoft.VisualStudio.Shell;

namespace TSqlCop.Ssms {
    public static class CancellationManager
    {
        private static Hash<string, CancellationTokenSource> documentSources;

        static CancellationManager()
        {

            documentSources = new Hash<string, CancellationTokenSource>
            {
                ["ui"] = new CancellationTokenSource(),
            };

        }

        /// <summary>
        /// The new source is stored first, and only then is the previous source for that name
        /// disposed, if there was one.
        /// </summary>
        public static void Create(string fileName)
          => documentSources.Replace(fileName, new CancellationTokenSource())
                            .IfThen(oldSource => oldSource.Dispose());

        /// <summary>
        /// An unknown file name gets a new source, which is stored for later calls.
        /// </summary>
        public static CancellationTokenSource Source(string fileName)
          => documentSources.Find(fileName, _ => new CancellationTokenSource(), true);

        public static void Dispose(string fileName)
        {

            if (documentSources.If(fileName, out var source, default))
            {

                source.Dispose();
                // Removal follows disposal, so the table does not keep a disposed source under
                // this name.
                documentSources.Remove(fileName);

            }

        }

        public static void Cancel(string fileName)
          => documentSources.Map(fileName)
                            .IfThen(source => source.Cancel());

        /// <summary>
        /// Unlike Create, the old source is cancelled before it is disposed, so anyone holding its
        /// token sees the cancellation. An unknown name simply gets a new entry.
        /// </summary>
        public static void Restart(string fileName)
        {

            if (documentSources.If(fileName, out var oldSource, default))
            {

                oldSource.Cancel();
                oldSource.Dispose();

            }

            documentSources[fileName] = new CancellationTokenSource();

        }

        /// <summary>
        /// An unknown file name counts as not cancelled.
        /// </summary>
        public static bool IsCancelled(string fileName)
          => documentSources.Map(fileName)
                            .Map(source => source.IsCancellationRequested)
                            .DefaultTo(() => false);

        public static CancellationTokenSource UiSource
          => documentSources["ui"];


    }
}
