
/*
 * Lists the three kinds of error prompt: general, no connection, SSL.
 */
namespace GaldaLin.TouchApp.Viewer.Android
{
	public enum ErrorPromptType
	{
		General,
		NoConnection,
		SSL
	}
}
