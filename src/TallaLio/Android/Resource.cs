/*
 * Nested Style resource class whose static constructor asks the Android runtime to update resource
 * ID values before first use.
 */
#pragma warning disable 1591

namespace TallaLio.Android {
	public partial class Resource {
		public partial class Style {
			
			static Style()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
