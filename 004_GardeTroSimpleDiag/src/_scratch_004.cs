// SCRATCH - untracked, never committed
#nullable disable
namespace GardeTro.Comm.Client.Http { class ScratchX { } }
namespace GardeTro.SimpleDiag.ViewModels
{
    public class CliToolBoxViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public bool IsConnected { get; set; } public double WriteProgress { get; set; } public string WriteProgressText { get; set; }
        public System.Func<System.Collections.Generic.IReadOnlyList<string>, bool, System.Threading.Tasks.Task<(int sent, int failed)>> WriteToFcFunc { get; set; }
        public string CliCommands { get; set; } public bool CanWrite { get; set; } public bool IsProgressVisible { get; set; } public string StatusText { get; set; }
    }
}
namespace GardeTro.SimpleDiag.Converters
{
    public class UtcToLocalConverter : BoolToBrushConverter { public static UtcToLocalConverter Instance = new(); }
    public class CanRateDroneTypeConverter : BoolToBrushConverter { public static CanRateDroneTypeConverter Instance = new(); }
    public class DroneTypeRatingConverter : BoolToBrushConverter { public static DroneTypeRatingConverter Instance = new(); }
}
