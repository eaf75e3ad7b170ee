/*
 * Periodically pulls diagnostics from a provider and logs them at debug level under a label. The
 * constructor binds Collect to a ManagedTimer with the given interval. Start and Stop log the
 * change and start or stop that timer. Stop calls StopAsync without awaiting it.
 */
namespace VALMEBEX.BelneLio.Diagnostics
{
    public class DiagnosticsService
    {
        private static readonly ILog _log = Log.GetLogger(typeof(DiagnosticsService));

        private readonly string _label;
        private readonly LogContext _logContext;
        private readonly IDiagnosticsProvider _diagnosticsProvider;
        private readonly ManagedTimer _timer;

        public DiagnosticsService(
            string label,
            LogContext logContext,
            IDiagnosticsProvider provider,
            int intervalMs
        )
        {
            _label = label;
            _logContext = logContext;
            _diagnosticsProvider = provider;
            _timer = new ManagedTimer(intervalMs, Collect);
        }

        public void Start()
        {
            _log.Debug(_logContext, $"Starting diagnostics for {_label}");
            _timer.Start();
        }
        
        public void Stop()
        {
            _log.Debug(_logContext, $"Stopping diagnostics for {_label}");
            _timer.StopAsync();
        }

        private void Collect()
        {
            var diagnostics = _diagnosticsProvider.GetDiagnostics();
            // A provider that returns null still produces a log line, with "none provided".
            var diagnosticsMessage = "none provided";

            if (diagnostics != null)
            {
                diagnosticsMessage = diagnostics.ToString();
            }

            _log.Debug(_logContext, $"{_label} Diagnostics: {diagnosticsMessage}");
        }
    }
}
