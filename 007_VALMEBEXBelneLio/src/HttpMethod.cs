/*
 * Six HTTP request methods numbered one to six; no member has the value zero.
 */
namespace VALMEBEX.BelneLio {

	public enum HttpMethod {
		Get = 1,
		Head = 2,
		Post = 3,
		Put = 4,
		Patch = 5,
		Delete = 6
	}

}
