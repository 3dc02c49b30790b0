/*
 * Starts the app with a single window whose root page is MainPage.
 */
namespace mellario;

public class App : Application
{
	protected override Window CreateWindow(IActivationState? activationState) => new Window(new MainPage());
}
