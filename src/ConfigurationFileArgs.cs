/*
 * Event data carrying a configuration file name and the result of locating a formatting options
 * file, which may be a failure.
 */
using System;
using Core.Computers;
using Core.Monads;

namespace TSqlCop.Ssms {
	public class ConfigurationFileArgs : EventArgs {
		public ConfigurationFileArgs(FileName configurationFile, IResult<FileName> formattingOptionsFile) {
			ConfigurationFile = configurationFile;
			FormattingOptionsFile = formattingOptionsFile;
		}
		public FileName ConfigurationFile { get; }
		public IResult<FileName> FormattingOptionsFile { get; }
	}
}
