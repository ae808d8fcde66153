/*
 * Declares the delegate types for the five ClickTwice module events: initialize, before uninstall,
 * before install, after install and install UI action. Each takes a sender and the event-args type
 * of its own event.
 */
using System;
namespace ObroVik.Deployment
{
	#region ClickTwice event delegates

	public delegate void ADXClickTwiceInitialize_EventHandler(object sender, ADXClickTwiceInitializeEventArgs e);
	public delegate void ADXClickTwiceBeforeUninstall_EventHandler(object sender, ADXClickTwiceBeforeUninstallEventArgs e);
	public delegate void ADXClickTwiceBeforeInstall_EventHandler(object sender, ADXClickTwiceBeforeInstallEventArgs e);
	public delegate void ADXClickTwiceAfterInstall_EventHandler(object sender, ADXClickTwiceAfterInstallEventArgs e);
	public delegate void ADXClickTwiceInstallUIAction_EventHandler(object sender, ADXClickTwiceInstallUIActionEventArgs e);

	#endregion ClickTwice event delegates
}
