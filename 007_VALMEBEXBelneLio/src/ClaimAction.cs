/*
 * Defines three fixed lowercase action strings as compile-time constants for string comparison.
 */
namespace VALMEBEX.BelneLio {
    public class ClaimAction {
        public const string Join = "join";
        public const string Claim = "claim";
        public const string Drop = "drop";
    }
}
