namespace Zugzwang.Desktop;

public partial class App : System.Windows.Application
{
}
