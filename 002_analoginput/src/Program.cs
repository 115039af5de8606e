/*
 * Opens the board through the pcie3660 wrapper and, only when that returns 0, reads its digital
 * input once and prints it along with any nonzero return code, then waits for a key.
 */
using System;

namespace analog_input
{
    public class Program
    {
        static void Main(string[] args)
        {
            // Call main function
            test();
        }

        private static int test()
        {
            int icReturn = 0; // For storage of each function call return value
            ushort wDigIn = 0; // For storage of ReadDigIn value

            Console.WriteLine("\n* * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * \n");
            Console.WriteLine("*                 Sample program digital input                      * \n");
            Console.WriteLine("* * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * \n");

     
            // Open the board
            pcie3660 pcie3660 = new pcie3660();
            // OpenBoard returns -1 and prints its own message when no board handle is obtained.
            icReturn = pcie3660.OpenBoard();
            if (icReturn != 0) 
            { 
                Console.WriteLine("Issue while opening the board");
            }
            else
            {
                // Read the digital input
                icReturn = pcie3660.ReadDigIn(out wDigIn);
                // This is printed before the return code is checked, so a failed read still shows
                // whatever ReadDigIn left in the out value.
                Console.WriteLine("PCIe3660.ReadDigIn DigIn is {0}", wDigIn);
                if (icReturn != 0)
                {
                    Console.WriteLine("PCIe3660.ReadDigIn returns {0}", icReturn);
                }
            }
     

            Console.WriteLine("Press any key to end...");
            Console.ReadKey();
            // Main ignores this value.
            return icReturn;

        }

        
    }
}
