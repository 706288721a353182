/*
 * Supplies the XML namespace that both patch documents' root elements must use.
 */
namespace Patcher.Files
{
	internal sealed class PatcherOptions
	{
		private PatcherOptions()
		{
		}

		public static string PatcherNamespace
		{
			get
			{
				return "http://www.fentetrastudios.com/archive/patcher/";
			}
		}
	}
}
