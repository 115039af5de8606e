/*
 * Runs three separately built assemblies, each with its own analog_input.pcie3660 class, plus the
 * PCIe3660 class, against boards set up through PCIE3660_ environment variables. Each test first
 * sets the variables it relies on, because values persist from earlier tests. It then opens a
 * board or starts acquisition and checks the returned int codes: zero where a call should succeed,
 * and -1 or -6 where it should be refused.
 */
extern alias digital_output;
extern alias digital_input;
extern alias acquisition;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using PCIe3660_NET;
using Xunit;

// One class, so the tests run one after another against the stand-in's single state.
public class JobTests
{
    /// <summary>
    /// Calls the C library directly, so the value lands in the process environment that native code
    /// reads with getenv.
    /// </summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// The 1 lets a value replace one left by an earlier test; the int result is ignored.
    /// </summary>
    private static void Set(string name, string value) => setenv(name, value, 1);

    [Fact]
    public void DigitalOutputIsWrittenAndReadBack()
    {
        Set("PCIE3660_BOARDS", "1");
        var board = new digital_output::analog_input.pcie3660();

        Assert.Equal(0, board.OpenBoard());
        // 0x00A5 is binary 1010 0101.
        Assert.Equal(0, board.WriteDigOut(0x00A5));
        Assert.Equal(0, board.ReadDigOut(out ushort value));
        Assert.Equal(0x00A5, value);
    }

    [Fact]
    public void DigitalInputIsRead()
    {
        Set("PCIE3660_BOARDS", "1");
        Set("PCIE3660_DIGIN", "0x3C");
        var board = new digital_input::analog_input.pcie3660();

        Assert.Equal(0, board.OpenBoard());
        Assert.Equal(0, board.ReadDigIn(out ushort value));
        Assert.Equal(0x3C, value);
    }

    [Fact]
    public void AcquisitionPrintsEveryThirtiethInterrupt()
    {
        Set("PCIE3660_BOARDS", "1");
        Set("PCIE3660_AIN", "1234");
        var console = Console.Out;
        var captured = new StringWriter();
        // Synchronized wraps the StringWriter in a writer whose methods lock on the wrapper, so
        // locking on writer below keeps ToString from racing with output written from another
        // thread.
        var writer = TextWriter.Synchronized(captured);
        var acquisition = new acquisition::analog_input.pcie3660();
        string text = "";
        Console.SetOut(writer);
        try
        {
            Assert.Equal(0, acquisition.InitAndStartAcquisition(1, 1, 0, 0, 0, 5, 1, 0, 0, 16));
            // Polls every 50 ms for up to five seconds and stops early once the payload shows up;
            // a timeout surfaces as the Contains asserts failing.
            for (var deadline = DateTime.Now.AddSeconds(5); DateTime.Now < deadline && !text.Contains("(payload: 1234)"); Thread.Sleep(50))
            {
                lock (writer) text = captured.ToString();
            }
        }
        finally
        {
            // Runs even when starting or polling throws, so acquisition stops and Console output
            // is restored before the next test.
            acquisition.ReleaseAcquisition();
            Console.SetOut(console);
        }
        Assert.Contains("Interrupt #30:", text);
        Assert.Contains("(payload: 1234)", text);
    }

    [Fact]
    public void SingleAnalogReadNeedsAnInitialisedModule()
    {
        Set("PCIE3660_BOARDS", "1");
        Set("PCIE3660_AIN", "11,22,33");
        using var board = PCIe3660.OpenBoard(0);

        Assert.Equal(0, board.InitAnalogInputModule(2, 1, 0, 0, 0, 5));
        Assert.Equal(0, board.Read1AnalogInputModule(2, out ulong value));
        // With AIN set to 11,22,33, module 2 must read 33, the entry at zero-based position 2.
        Assert.Equal(33UL, value);

        Assert.Equal(0, board.ReleaseAnalogInputModule(2));
        // Once the module is released, the same read must fail, so the out value is not checked.
        Assert.NotEqual(0, board.Read1AnalogInputModule(2, out value));
    }

    [Fact]
    public void OpeningFailsWithoutThatBoard()
    {
        Set("PCIE3660_BOARDS", "0");
        Assert.Equal(-1, new digital_output::analog_input.pcie3660().OpenBoard());
        Assert.Equal(-1, new acquisition::analog_input.pcie3660().InitAndStartAcquisition(1, 1, 0, 0, 0, 5, 1, 0, 0, 16));

        Set("PCIE3660_BOARDS", "1");
        // Only one board is configured, so opening board 1 must give null rather than an object.
        Assert.Null(PCIe3660.OpenBoard(1));
    }

    [Fact]
    public void AcquisitionRefusesModulesPastTheFour()
    {
        Set("PCIE3660_BOARDS", "1");
        var acquisition = new acquisition::analog_input.pcie3660();
        try
        {
            // 0x10 is module 16, past the four accepted, and -6 is the expected refusal; the
            // release still runs in case the start succeeded.
            Assert.Equal(-6, acquisition.InitAndStartAcquisition(0x10, 1, 0, 0, 0, 5, 1, 0, 0, 16));
        }
        finally
        {
            acquisition.ReleaseAcquisition();
        }
    }
}
