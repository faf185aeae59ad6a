using System.Windows;

namespace TDCSRegistrationTool
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// コマンドライン引数（引数が無ければnull）。
        /// </summary>
        public static string[] CommandLineArgs { get; private set; }

        /// <summary>
        /// プロセスの終了コード。
        /// </summary>
        public static int ReturnCode { get; set; }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            CommandLineArgs = e.Args.Length == 0 ? null : e.Args;
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            e.ApplicationExitCode = ReturnCode;
        }
    }
}
