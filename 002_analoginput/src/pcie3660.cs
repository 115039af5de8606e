using System;

namespace analog_input
{
    public class pcie3660
    {
        /// <summary>
        /// Static, so every pcie3660 instance shares the last board opened; calls made before
        /// OpenBoard succeeds dereference null.
        /// </summary>
        public static PCIe3660_NET.PCIe3660 board;

        // Declarations
        private ushort digIn;                                  // Data digital input
        private ushort digOut;                                 // Data digital output
  

        public pcie3660()
        {
            // Define default value
            digIn = 0;
            digOut = 0;


            // Add CtrlHandler
            Console.CancelKeyPress += new ConsoleCancelEventHandler(CtrlHandler);
        }
        public static bool running = true; // Set if we're running O.K
        /// <summary>
        /// Ctrl+C only clears running without cancelling, so the process still terminates; each new
        /// instance adds another handler.
        /// </summary>
        private static void CtrlHandler(object sender, ConsoleCancelEventArgs args)
        {
            Console.WriteLine("\nCtrl+C pressed\n");
            running = false;
        }
        



        /// <summary>
        /// Open board PCIe3660
        /// </summary>
        /// <returns> 0 if no issue, return value <> 0 if issue </returns>
        public int OpenBoard()
        {
            // Always opens board index 0, the first board found; a null result is the only failure
            // signal here.
            board = PCIe3660_NET.PCIe3660.OpenBoard(0);
            if (board == null)
            {
                Console.WriteLine("Issue while opening the board");
                return -1;
            }
        
            return 0;
        }

        /// <summary>
        /// Return the value of the digital input (in hexadecimal)
        /// </summary>
        /// <param name="DigIn"> Digital input value </param>
        /// <returns> 0 if no issue, return value <> 0 if issue </returns>
        public int ReadDigIn(out ushort DigIn)
        {
            int icReturn = 0;

            // The board's return code is passed through unchanged, so callers see the driver's own
            // nonzero codes.
            icReturn = board.ReadDigIn(out DigIn);

            if (icReturn != 0)
            {
                Console.WriteLine("Error ReadDigIn {0}", icReturn);
            }

            return icReturn; 
        }

        /// <summary>
        /// Read the value of the digital output (hexadecimal)
        /// </summary>
        /// <param name="DigOut"> digital output value </param>
        /// <returns> 0 if no issue, return value <> 0 if issue </returns>
        public int ReadDigOut(out ushort DigOut)
        {
            int icReturn = 0;
            
            icReturn = board.ReadDigOut(out DigOut);
            

            if (icReturn != 0)
            {
                Console.WriteLine("Error ReadDigOut {0}", icReturn);
            }

            return icReturn;
        }


        /// <summary>
        /// Update the digital output (in hexadecimal)
        /// </summary>
        /// <param name="DigOut"> Value digital output</param>
        /// <returns> 0 if no issue, return value <> 0 if issue </returns>
        public int WriteDigOut(ushort DigOut)
        {
            int icReturn = 0;

            // All 16 bits of DigOut are sent at once, so any output not meant to change must keep
            // its current bit.
            icReturn = board.WriteDigOut(DigOut);


            if (icReturn != 0)
            {
                Console.WriteLine("Error WriteDigOut {0}", icReturn);
            }

            return icReturn;
        }




        

    }
}
