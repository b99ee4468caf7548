namespace setup
{
	partial class Installer1
	{
		#region Component Designer generated code
		#endregion
	}
}
