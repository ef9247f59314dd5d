namespace ALDEREN.KSketch.Resources
{
	/// <summary>
	/// Anchor type for the embedded cursors and images: their names are looked up in this
	/// class's namespace.
	/// </summary>
	public class Resource
	{
	}
}
