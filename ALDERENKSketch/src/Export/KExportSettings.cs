namespace ALDEREN.KSketch.Export {
public class KExportSettings {
	/// <summary>
	/// False by default, which exports every stroke at one fixed width.
	/// </summary>
	public bool UseVarWidth = false;   // decide whether to preserve stroke width
		
	public KExportSettings() {
	
	}

	/// <summary>
	/// Returns this so calls can be chained.
	/// </summary>
	public KExportSettings SetUseVarWidth(bool _useVarWidth){
		UseVarWidth = _useVarWidth;
		return this;
	}
	
}
}
