using System.Windows;

namespace GoogleKeepテキスト変換;

public partial class App : Application
{
}
