namespace DRAVEVIO.TELRINIA.ABInstaller.Logging
{
	/// <summary>
	/// Marks a class that provides the shared log sources.
	/// </summary>
	public interface ILogSourceProvider
	{
	}
}
