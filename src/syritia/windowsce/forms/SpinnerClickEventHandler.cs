/*
 * Handler for spinner clicks, receiving the details in SpinnerClickEventArgs.
 */
namespace syritia.windowsce.forms
{
	public delegate void SpinnerClickEventHandler(object sender, SpinnerClickEventArgs e);
}
