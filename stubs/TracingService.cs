// Stands in for the CRM platform that hosts the plug-in: its tracing service.
using System.IO;
using Microsoft.Xrm.Sdk;

namespace VATCalculationPlugin.Stubs
{
	/// <summary>
	/// Writes each trace line to a text writer.
	/// </summary>
	public class TracingService : ITracingService
	{
		readonly TextWriter writer;

		/// <summary>
		/// Takes the writer that receives the trace lines.
		/// </summary>
		public TracingService(TextWriter writer)
		{
			this.writer = writer;
		}

		/// <summary>
		/// Writes the formatted line.
		/// </summary>
		public void Trace(string format, params object[] args)
		{
			writer.WriteLine(format, args);
		}
	}
}
