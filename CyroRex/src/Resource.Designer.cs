#pragma warning disable 1591

namespace CyroRex
{
	
	
	public partial class Resource
	{

		public partial class Styleable
		{
			
			static Styleable()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Styleable()
			{
			}
		}
		
		public class Xml
		{
			
			// aapt resource value: 0x7f0f0000
			public const int file_paths = 2131689472;
			
			// aapt resource value: 0x7f0f0001
			public const int xamarin_essentials_fileprovider_file_paths = 2131689473;
			
			static Xml()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml()
			{
			}
		}
	}
}
#pragma warning restore 1591
