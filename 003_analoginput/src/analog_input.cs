/*
 * Opens board 0, sets up the analog input modules picked by a bit mask, starts a sequence
 * acquisition, and then prints samples from interrupt events until a key is pressed. Main calls
 * test, which builds a pcie3660, calls InitAndStartAcquisition, waits on the console and calls
 * ReleaseAcquisition. Once the event handler is subscribed, each interrupt runs
 * board_EventReceived. It checks the event arguments, reads CompareValue four-byte values, and on
 * every thirtieth event prints the first and last ten values. The static board and running fields
 * are shared by the instance methods and the Ctrl+C handler.
 */
using System;
using PCIe3660_NET;

namespace analog_input
{
    public class Program
    {
        static void Main(string[] args)
        {
            test();
            return;
        }

        private static int test()
        {
            int status = 0;

            Console.WriteLine("\n* * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * \n");
            Console.WriteLine("*                 Acquisition sample program                        * \n");
            Console.WriteLine("* * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * \n");

            pcie3660 pcie3660 = new pcie3660();
            // Mask 1 selects only module 0. DataRate 5 is printed as 125 << 5 = 4000 kHz. Mode 1
            // is printed as ring buffer mode. CompareValue 1024 * 1024 values makes each read
            // 4,194,304 bytes.
            status = pcie3660.InitAndStartAcquisition(1, 1, 0, 0, 0, 5, 1, 0, 0, 1024 * 1024);
            if (status != 0)
            {
               Console.WriteLine("Error PCIe3660.InitAndStartAcquisition {0}\n", status);
               pcie3660.ReleaseAcquisition();
            }

            Console.WriteLine("\nPress any key to end...");
            Console.ReadKey();
            // Acquisition and event printing keep running while the console waits for the key
            // above, so this is the point where the board is stopped and freed.
            pcie3660.ReleaseAcquisition();

            Console.WriteLine("\nPress any key to end...");
            Console.ReadKey();

            return status;
        }
    }

    public class pcie3660
    {
        /// <summary>
        /// Set by InitAndStartAcquisition and used by the event handler and ReleaseAcquisition. It
        /// stays null if opening fails, and ReleaseAcquisition then returns at once.
        /// </summary>
        public static PCIe3660 board;
        /// <summary>
        /// Cleared by the Ctrl+C handler and by the event handler when an event or a read fails.
        /// </summary>
        public static bool running = true;
        /// <summary>
        /// Limits the module loops to mask bits 0 to 3.
        /// </summary>
        public const byte NBR_CHANNELS = 4;

        private byte ModuleMask = 0x0F;
        private byte SingleDiffMode = 1;
        private byte Coupling = 0;
        private byte EnableCurrentSource = 0;
        private byte GainSelection = 0;
        private byte DataRate = 5;
        private byte Mode = 1;
        private byte dataCounterMode;
        private byte gateMode;
        /// <summary>
        /// Sets the read buffer size in the event handler, at four bytes per value.
        /// </summary>
        private uint CompareValue = 1024 * 1024;
        private int printCount;
        /// <summary>
        /// Events are printed only when printCount reaches this value, so with 30 the details of
        /// events 30, 60, 90 and so on are printed.
        /// </summary>
        private int printFrequency = 30;
        private int irqCount;

        /// <summary>
        /// Sets defaults that a later InitAndStartAcquisition call overwrites. Each new instance
        /// also adds one more Ctrl+C subscription.
        /// </summary>
        public pcie3660()
        {
            // initialize the parameters for that function
            this.ModuleMask = 0x0F;
            this.SingleDiffMode = 1;
            this.Coupling = 0;
            this.EnableCurrentSource = 0;
            this.GainSelection = 0;
            this.DataRate = 3;
            this.Mode = 1;
            this.dataCounterMode = 1;
            this.gateMode = 1;
            this.CompareValue = 1024 * 1024;
            this.irqCount = 0;

            // The handler leaves args.Cancel false, so Ctrl+C still ends the process after the
            // message is printed.
            Console.CancelKeyPress += new ConsoleCancelEventHandler(CtrlHandler);

            return;
        }

        static void CtrlHandler(object sender, ConsoleCancelEventArgs args)
        {
            Console.WriteLine("\nCtrl+C pressed\n");
            running = false;

            return;
        }

        /// <summary>
        /// Runs once per board interrupt. It counts the event, checks the arguments, reads one
        /// CompareValue-sized block and sometimes prints part of it.
        /// </summary>
        void board_EventReceived(object source, AnalogInputEventArgs args)
        {
            int status = 0;
            int errorFlag = 0;

            this.printCount++;
            this.irqCount++;
            if (this.printCount == this.printFrequency)
            {
                Console.WriteLine("\nInterrupt #{0}:", this.irqCount);
                Console.WriteLine("  InterruptSource: 0x{0:X}", args.InterruptSource);
                Console.WriteLine("  InterruptMask  : 0x{0:X}", args.InterruptMask);
                Console.WriteLine("  ArgsSize       : 0x{0:X}", args.ArgsSize);
            }
            // Accepts a source from 0x1 to 0xF, that is, any nonzero value that fits in the low
            // four bits.
            if (args.InterruptSource < 0x0001 || args.InterruptSource > 0x000F)
            {
                Console.WriteLine("Issue with interruptSource: 0x{0:X}\n", args.InterruptSource);
                errorFlag = 1;
            }

            if (args.InterruptMask != 0x0001)
            {
                Console.WriteLine("Issue with interruptMask: 0x{0:X}\n", args.InterruptMask);
                errorFlag = 1;
            }

            if (args.ArgsSize != 0x0001)
            {
                Console.WriteLine("Issue with ArgsSize: 0x{0:X}\n", args.ArgsSize);
                errorFlag = 1;
            }

            // Any failed check stops the event here, before the read. The counters have already
            // been increased by then.
            if (errorFlag != 0)
            {
                running = false;

                return;
            }

            uint i;
            uint rawValue;
            uint voltageValue;
            // A new buffer is allocated on each event. With the default CompareValue it holds
            // 1,048,576 values, or 4,194,304 bytes.
            byte[] data = new byte[this.CompareValue * 4];

            // A negative result is an error code. Otherwise the result is the byte count printed
            // below.
            status = board.ReadSequenceData((uint)data.Length, data);
            if (status < 0)
            {
                Console.WriteLine("ReadSequenceData error: " + status);
                running = false;

                return;
            }

            if (printCount == printFrequency)
            {
                Console.WriteLine("ReadSequenceData returns {0} Bytes", status);

                // Each value takes four bytes, and its low 24 bits are shown as the payload. For
                // example, 0x0A123456 gives a payload of 0x123456, which is 1193046.
                for (i = 0; i < (data.Length >> 2) && i < 10; i++)
                {
                    rawValue = BitConverter.ToUInt32(data, (int)i * 4);
                    voltageValue = rawValue & 0x00FFFFFF;

                    Console.WriteLine("[{0:0000000000}] Values: 0x{1:X8}  (payload: {2})", i, rawValue, voltageValue);
                }

                // Starts ten values before the end of the buffer. For 1,048,576 values this prints
                // indices 1,048,566 to 1,048,575.
                for (i = (uint)(data.Length >> 2) - 10; i < (data.Length >> 2); i++)
                {
                    rawValue = BitConverter.ToUInt32(data, (int)i * 4);
                    voltageValue = rawValue & 0x00FFFFFF;

                    Console.WriteLine("[{0:0000000000}] Values: 0x{1:X8}  (payload: {2})", i, rawValue, voltageValue);
                }
                Console.WriteLine("\n");
            }

            // The reset waits until after both printing blocks, so they see the same counter
            // value.
            if (printCount == printFrequency)
            {
                this.printCount = 0;
            }
        }

        /// <summary>
        /// Returns 0 on success and -1 if the board cannot be opened or the interrupt routine
        /// fails. A failed module n returns -(n + 2), so module 0 gives -2 and module 3 gives -5. A
        /// failed sequence setup returns -6 and a failed start returns -7.
        /// </summary>
        public int InitAndStartAcquisition(byte ModuleMask, byte SingleDiffMode, byte Coupling, byte EnableCurrentSource, byte GainSelection, byte DataRate, byte Mode, byte dataCounterMode, byte gateMode, uint CompareValue)
        {
            int status = 0;
            byte moduleNumber = 0;

            board = PCIe3660.OpenBoard(0);
            if (board == null)
            {
                Console.WriteLine("Issue while opening the board");
                status = -1;
            }
            else
            {
                // The handler is subscribed before the acquisition starts, so events from the
                // first interrupt onward reach it.
                board.AnalogInputEventReceived += new PCIe3660.AnalogInputEventHandler(board_EventReceived);

                // initialize the parameters for that function
                this.ModuleMask = ModuleMask;
                this.SingleDiffMode = SingleDiffMode;
                this.Coupling = Coupling;
                this.EnableCurrentSource = EnableCurrentSource;
                this.GainSelection = GainSelection;
                this.DataRate = DataRate;
                this.dataCounterMode = dataCounterMode;
                this.gateMode = gateMode;
                this.CompareValue = CompareValue;
                this.printCount = 0;
                this.irqCount = 0;

                Console.WriteLine("Acquisition parameters :\n");
                Console.WriteLine("    ModuleMask          = {0:000000000}   | Modulex 0x{1:X} selected", ModuleMask, ModuleMask);
                Console.WriteLine("    SingleDiffMode      = {0:000000000}   | Input mode is {1} ", SingleDiffMode, SingleDiffMode == 0 ? "SE" : "Diff");
                Console.WriteLine("    Coupling            = {0:000000000}   | Coupling mode is {1} ", Coupling, Coupling == 0 ? "DC" : "AC");
                Console.WriteLine("    EnableCurrentSource = {0:000000000}   | The current source is {1} ", EnableCurrentSource, EnableCurrentSource == 0 ? "Disactivate" : "Activate");
                Console.WriteLine("    GainSelection       = {0:000000000}   | Gain is {1} \n", GainSelection, GainSelection == 0 ? "x1" : "x10");
                Console.WriteLine("    DataRate            = {0:000000000}   | Sampling frequency is {1} kHz ", DataRate, 125 << DataRate);
                Console.WriteLine("    Mode                = {0:000000000}   | Mode is {1} ", Mode, Mode == 0 ? "Auto stop mode" : "Ring buffer mode");
                Console.WriteLine("    CompareValue        = {0:000000000}   | CompareValue is {1} values (1 values = 4 Bytes) ", CompareValue, CompareValue);

                // Stops and releases any sequence left over for these modules before setting it up
                // again. The results of these calls are ignored.
                board.StopSequenceAcquisition(ModuleMask);
                board.ReleaseSequenceAcquisition(ModuleMask);
                // The interrupt routine is reset and then installed again. Only the result of
                // installing it is checked.
                board.ResetBoardIntRoutine();
                status = board.SetBoardIntRoutine();
                if (status != 0)
                {
                    Console.WriteLine("Error i_PCIe3660_SetBoardIntRoutine {0}\n", status);
                    status = -1;
                }
                else
                {
                    Console.WriteLine("i_PCIe3660_SetBoardIntRoutine OK\n");

                    moduleNumber = 0;
                    for (; moduleNumber < NBR_CHANNELS; moduleNumber++)
                    {
                        // Tests bit moduleNumber of the mask. For example, a mask of 0x05
                        // initializes modules 0 and 2 only.
                        if (((ModuleMask >> moduleNumber) & 1) == 1)
                        {
                            // Releases the module before initializing it again. A failed init
                            // returns at once and leaves any modules already set up as they are.
                            board.ReleaseAnalogInputModule(moduleNumber);

                            status = board.InitAnalogInputModule(moduleNumber, SingleDiffMode, Coupling, EnableCurrentSource, GainSelection, DataRate);
                            if (status != 0)
                            {
                                Console.WriteLine("i_PCIe3660_InitAnalogInputModule Error : {0} for module {1}\n", status, moduleNumber);
                                status = -(moduleNumber + 2);
                                return status;
                            }
                            else
                            {
                                Console.WriteLine("i_PCIe3660_InitAnalogInputModule OK\n");
                            }
                        }
                    }

                    // Uses the method parameters directly rather than the fields set above.
                    status = board.InitAnalogInputModuleSequenceAcquisition(ModuleMask, Mode, CompareValue, dataCounterMode, gateMode);
                    if (status != 0)
                    {
                        Console.WriteLine("i_PCIe3660_InitAnalogInputModuleSequenceAcquisition Error : {0} for module {1}\n", status, moduleNumber);
                        status = -6;
                    }
                    else
                    {
                        Console.WriteLine("i_PCIe3660_InitAnalogInputModuleSequenceAcquisition OK\n");
                        status = board.StartSequenceAcquisition(ModuleMask);
                        if (status != 0)
                        {
                            Console.WriteLine("Error i_PCIe3660_StartSequenceAcquisition {0}\n", status);
                            status = -7;
                        }
                        else
                        {
                            Console.WriteLine("i_PCIe3660_StartSequenceAcquisition OK\n");
                        }
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Uses the fixed mask 0x0F and releases all four modules, whatever mask was used at start.
        /// It does nothing if no board was opened.
        /// </summary>
        public void ReleaseAcquisition()
        {
            byte moduleNumber = 0;

            // stop conversion, reset board and module, free memory
            Console.WriteLine("Cleaning up\n");
            if (board == null)
            {
                return;
            }
            board.StopSequenceAcquisition(0x0F);
            board.ReleaseSequenceAcquisition(0x0F);
            moduleNumber = 0;
            for (; moduleNumber < NBR_CHANNELS; moduleNumber++)
            {
                board.ReleaseAnalogInputModule(moduleNumber);
            }
            // Resets the interrupt routine last, after the sequence and modules have been stopped
            // and released.
            board.ResetBoardIntRoutine();

            return;
        }
    }
}
