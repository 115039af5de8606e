/*
 * Wraps one board handle, opened at position 0, and forwards digital input and output calls to it,
 * printing any nonzero error code before returning it. OpenBoard must run first, since every read
 * and write uses the shared static board field.
 */
using System;

using PCIe3660_NET; // Access to the PCIe3660_NET Components

namespace analog_input
{
    public class pcie3660
    {
        /// <summary>
        /// Static, so all instances share it; null until OpenBoard succeeds.
        /// </summary>
        public static PCIe3660 board;
        public static bool running = true;
        
        private ushort digIn;
        private ushort digOut;
        
        public pcie3660()
        {
            digIn = 0;
            digOut = 0;
            
            // Each new instance adds one more subscription to Ctrl+C.
            Console.CancelKeyPress += new ConsoleCancelEventHandler(CtrlHandler);

        }
        
        private static void CtrlHandler(object sender, ConsoleCancelEventArgs args)
        {
          	
            Console.WriteLine("\nCtrl+C pressed\n");
            // Cancel is left false, so the process still ends after this message.
            running = false;
        }
        
        public int OpenBoard()
        {
            // 1 board per computer ; Board number hwards et switch to position 0
            board = PCIe3660.OpenBoard(0);   
            if (board==null)
            {
                Console.WriteLine("Issue while opening the board");
                // -1 is the only error code this wrapper produces itself; the others come from the
                // board calls.
                return -1;
            }
            return 0;
        }
        
        public int ReadDigIn(out ushort DigIn)
        {
            int err =0;
            err = board.ReadDigIn(out DigIn);
            
            if (err != 0)
            {			
            	Console.WriteLine("Error ReadDigIn {0}", err);
            }
            
            return err;
        }
        
        public int ReadDigOut(out ushort DigOut)
        {
        	int err= 0;
            err= board.ReadDigOut(out DigOut);
            
            if (err != 0)
            {
            	Console.WriteLine("Error ReadDigOut {0}", err);
            }
            
            return err;
        }
        
         public int WriteDigOut(ushort DigOut)
        {
            int err =0;
            err = board.WriteDigOut(DigOut);
            if (err != 0)
            {			
            	Console.WriteLine("Error WriteDigOut {0}", err);
            }
            return err;
        }
    }
}
