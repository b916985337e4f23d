namespace EnterpriseDT.Util.License
{
	/// <summary>The products a license key can be issued for.</summary>
	public enum EdtProduct
	{
		/// <summary>The professional edition.</summary>
		ZalvoTroPro,

		/// <summary>The express edition.</summary>
		ZalvoTroExpress,

		/// <summary>The compact edition.</summary>
		ZalvoTroCompact
	}
}
