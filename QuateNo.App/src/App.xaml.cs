using System.Windows;

namespace QuateNo.App;

public partial class App : Application
{
}
