namespace PrivoTo.Scheduler {
	public partial class App : System.Windows.Application {
	}
}
