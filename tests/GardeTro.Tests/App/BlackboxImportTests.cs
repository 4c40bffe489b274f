using Avalonia.Headless.XUnit;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.Comm.Client.Dataflash;
using GardeTro.SimpleDiag;
using GardeTro.SimpleDiag.Views;
using GardeTro.Stubs.FlightController;
using Xunit;

namespace GardeTro.Tests.App;

[Collection(TestUserData.Collection)]
public class BlackboxImportTests
{
    // Importing the same log twice into one aircraft: the second time it is skipped by its SHA-256,
    // so one row and one stored file remain.
    [AvaloniaFact]
    public async Task SecondImportOfTheSameLogIsSkipped()
    {
        var aircraft = new AircraftRecord { DisplayName = "Quad", HardwareId = "HW-IMPORT" };
        var config = new BfConfigRecord { AircraftId = aircraft.AircraftId };
        using (var db = ClientDbHelper.CreateDb()!)
        {
            db.Aircrafts.Add(aircraft);
            db.BfConfigs.Add(config);
            db.SaveChanges();
        }
        var log = Path.Combine(TestUserData.Root, $"{Guid.NewGuid():N}.bbl");
        File.WriteAllBytes(log, BlackboxLogWriter.Write(seconds: 40, rateHz: 50));

        async Task<BlackboxImportDialog> Import()
        {
            var dialog = new BlackboxImportDialog();
            dialog.SetFileList([new DataflashFileInfo { FileName = "LOG00001.BFL", SourcePath = log }]);
            dialog.PreSelectAircraftAndConfig(aircraft, config);
            await ((BlackboxImportViewModel)dialog.DataContext!).ImportAsync();
            return dialog;
        }
        var first = await Import();
        var second = await Import();

        Assert.Equal((1, 0, true), (first.ImportedCount, first.SkippedCount, first.ImportCompleted));
        Assert.Equal((0, 1), (second.ImportedCount, second.SkippedCount));
        using var check = ClientDbHelper.CreateDb()!;
        Assert.Equal(config.ConfigId, check.BlackBoxes.Single(b => b.AircraftId == aircraft.AircraftId).BfConfigId);
        Assert.Equal([first.LastImportedFilePath!], Directory.GetFiles(LocalUserContext.GetLocalBlackboxesDir(aircraft.AircraftId)));
    }
}
