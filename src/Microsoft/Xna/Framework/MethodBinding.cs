/*
 * Pairs a target object with reflected method metadata so the method can be called later through
 * reflection. IsValid checks only the target, and GetExpectedParams returns null when no method is
 * set.
 */
using System.Reflection;

namespace Microsoft.Xna.Framework {
	/// <summary>
	/// Binding between a source object and a method.
	/// </summary>
	public struct MethodBinding {
		public MethodBinding (object _source, MethodInfo _method) {
			source = _source;
			method = _method;
		}
		object source;
		MethodInfo method;

		public void Invoke() {
			method.Invoke(source, null);
		}
		public void Invoke(object[] paramz) {
			method.Invoke(source, paramz);
		}
		public bool IsValid {
			get {
				return source != null;
			}
		}
		public ParameterInfo[] GetExpectedParams() {
			if (method == null) return null;
			return this.method.GetParameters();
		}
	}
}
