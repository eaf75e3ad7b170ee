/*
 * Contract for components that report a name and a diagnostics snapshot.
 */
namespace VALMEBEX.BelneLio.Diagnostics {
	public interface IDiagnosticsProvider {
		string ComponentName {
			get;
		}
		DiagnosticsData GetDiagnostics();
	}
}
