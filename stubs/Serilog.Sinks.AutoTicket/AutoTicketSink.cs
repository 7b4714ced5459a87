// Stand-in for the maker's private Serilog.Sinks.AutoTicket package, which sends error events to the
// maker's error-report service. That service is not rebuilt here: the sink accepts the same
// configuration and drops every event, so nothing ever leaves the PC.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace Serilog.Sinks.AutoTicket
{
	/// <summary>What each report is tagged with.</summary>
	public sealed class AutoTicketSinkOptions
	{
		public string AppName { get; set; } = "";
		public string AppVersion { get; set; } = "";
		public string Environment { get; set; } = "";
		/// <summary>Whether event properties would travel with a report.</summary>
		public bool IncludeProperties { get; set; } = true;
	}

	/// <summary>Takes events and sends nothing.</summary>
	public sealed class AutoTicketSink : ILogEventSink
	{
		public void Emit(LogEvent logEvent)
		{
		}
	}
}

namespace Serilog
{
	public static class AutoTicketLoggerConfigurationExtensions
	{
		/// <summary>Adds the error-report sink. The key and options are accepted as the real sink takes them, then unused.</summary>
		public static LoggerConfiguration AutoTicket(this LoggerSinkConfiguration sinkConfiguration, string ingestKey, Action<AutoTicketSinkOptions>? configure = null, LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
		{
			configure?.Invoke(new AutoTicketSinkOptions());
			return sinkConfiguration.Sink(new AutoTicketSink(), restrictedToMinimumLevel);
		}
	}
}
