// Stand-in for a flight controller: starts the stand-in Betaflight board until Ctrl+C or SIGTERM.
// It runs only inside with-fc.sh (with-fc.sh --fc starts it there).
using System.Runtime.InteropServices;
using GardeTro.Stubs.FlightController;

using var fc = new FlightControllerStandIn(args.Length > 0 ? args[0] : "/dev/ttyACM0");
fc.Start();
Console.WriteLine($"Flight-controller stand-in on {fc.Link} (USB drive at {fc.DrivePath}); Ctrl+C stops it.");
var done = new ManualResetEventSlim();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
done.Wait();
