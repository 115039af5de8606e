using System;

namespace analog_input
{
    /// <summary>
    /// Console sample: opens board 0, writes a test value to the digital outputs, reads it back and
    /// waits for a key.
    /// </summary>
    public class Program
    {
        static void Main(string[] args)
        {
        	test(); // appelle de la methode test
        	
        }
        
        /// <summary>
        /// Returns the last error code seen, so a failed write is overwritten by the readback
        /// result.
        /// </summary>
        private static int test()
        {
         	int err = 0;
         	ushort DigOut = 1;
                
            Console.WriteLine("\n* * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * \n");
            Console.WriteLine("*                 Sample program digital output                     * \n");
            Console.WriteLine("* * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * \n");
            
            pcie3660 pcie3660 = new pcie3660();
            
             // We open the board with OpenBoard function of the class pcie3660
            err = pcie3660.OpenBoard();
            
            if (err != 0)
            {
                Console.WriteLine("Issue while opening the board");
            }
            else
            {
	             //We send the digital output with WriteDigOut function of class pcie3660
                Console.WriteLine("Sending to PCIe3660.WriteDigOut {0}...", DigOut);
                // A write failure does not stop the readback; both codes are printed.
                err = pcie3660.WriteDigOut(DigOut);
                if (err != 0)
                {
                    Console.WriteLine("PCIe3660.WriteDigOut returns {0}", err);
                }

				//We read the digital output with ReadDigOut function of class pcie3660
                DigOut = 0;
                // Reset to 0 before the read so the printed value comes only from the board.
                err = pcie3660.ReadDigOut(out DigOut);
                // Printed even when the read failed, so check the error line below before trusting
                // it.
                Console.WriteLine("PCIe3660.ReadDigOut DigOut is {0}", DigOut);
                if (err != 0)
                {
                     Console.WriteLine("PCIe3660.ReadDigOut returns {0}", err);
                }
            }
                
            Console.WriteLine("Press any key to end...");
            // Ctrl+C during this wait only sets pcie3660.running; the key wait itself is not
            // interrupted by the handler.
            Console.ReadKey();

            return err;
        }
    }
}
