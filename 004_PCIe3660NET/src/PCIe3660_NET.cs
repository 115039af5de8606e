/*
 * Wraps a native board library for .NET: one class declares the raw exported functions, and
 * another holds one open board and forwards each operation to them. A caller gets an instance only
 * through OpenBoard, which checks the board count and index before asking the native side for a
 * handle; that handle is then passed to every later call. Native interrupt callbacks come back
 * through a delegate kept in a field and are turned into the AnalogInputEventReceived event once
 * SetBoardIntRoutine has registered it. Dispose closes the handle and clears the stored state.
 */
using System;
using System.Runtime.InteropServices;

namespace PCIe3660_NET
{
    /// <summary>
    /// Carries the values of one interrupt callback to event handlers. Each board creates a single
    /// instance and overwrites its fields on every interrupt, so a handler that keeps the object
    /// will later see newer values.
    /// </summary>
    public class AnalogInputEventArgs
    {
        public uint InterruptSource;
        public uint InterruptMask;
        /// <summary>
        /// Size value the native callback passes with its argument pointer; the pointer itself is
        /// not copied into this object.
        /// </summary>
        public uint ArgsSize;
    }

    /// <summary>
    /// Raw imports of the native library. OpenBoard and GetBoardNumber treat a non-zero status as
    /// failure; the instance wrappers below return the status to the caller unchanged.
    /// </summary>
    public class DllImport
    {
        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern Int16 i_PCIe3660_GetNumberOfBoards(out byte boardNumber);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern Int16 i_PCIe3660_OpenBoardViaIndex(byte index, out IntPtr deviceHandle);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_CloseBoard(IntPtr deviceHandle);

        /// <summary>
        /// Cdecl lets the native library call back into managed code. The delegate object handed
        /// over must stay referenced for as long as it is registered.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void InterruptFunctionEventHandler(IntPtr handle, uint source, uint mask, IntPtr args, uint argsSize);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_SetBoardIntRoutine(IntPtr h_DeviceHandle, [MarshalAs(UnmanagedType.FunctionPtr)] InterruptFunctionEventHandler interruptFunction);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_ResetBoardIntRoutine(IntPtr h_DeviceHandle);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_InitAnalogInputModule(IntPtr deviceHandle, byte moduleIndex, byte singleDiffMode, byte coupling, byte enableCurrentSource, byte gainSelection, byte dataRate);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_Read1AnalogInputModule(IntPtr deviceHandle, byte moduleIndex, out ulong ulValue);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_ReleaseAnalogInputModule(IntPtr deviceHandle, byte moduleIndex);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_InitAnalogInputModuleSequenceAcquisition(IntPtr deviceHandle, byte moduleMask, byte mode, uint compareValue, byte dataCounterMode, byte gateMode);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_ReleaseAnalogInputModuleSequenceAcquisition(IntPtr deviceHandle, byte moduleMask);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_StartSequenceAcquisition(IntPtr deviceHandle, byte moduleMask);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_StopSequenceAcquisition(IntPtr deviceHandle, byte moduleMask);


        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_ReleaseSequenceAcquisition(IntPtr deviceHandle, byte moduleMask);

        /// <summary>
        /// The array is marshalled as a pointer to its elements and size is passed on its own, so
        /// the caller keeps the two consistent.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern int l_PCIe3660_ReadSequenceData(IntPtr deviceHandle, uint size, byte[] data);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_ReadDigIn(IntPtr deviceHandle, out UInt16 value);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_ReadDigOut(IntPtr deviceHandle, out UInt16 value);

        [System.Runtime.InteropServices.DllImport("PCIe3660.dll")]
        public static extern short i_PCIe3660_WriteDigOut(IntPtr deviceHandle, UInt16 value);
    }

    public class PCIe3660 : IDisposable
    {
        /// <summary>
        /// Board index, or -1 while no board is open; OpenBoard sets it and Dispose resets it.
        /// </summary>
        private int index;
        /// <summary>
        /// Native handle given to every call; IntPtr.Zero until OpenBoard assigns it and again
        /// after Dispose.
        /// </summary>
        private IntPtr handle;
        private AnalogInputEventArgs analogInputEventArgs;
        public delegate void AnalogInputEventHandler(object source, AnalogInputEventArgs args);
        public event AnalogInputEventHandler AnalogInputEventReceived;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable while native code holds its function
        /// pointer, and SetBoardIntRoutine always passes this same object.
        /// </summary>
        DllImport.InterruptFunctionEventHandler interruptFunctionHandler;

        /// <summary>
        /// Private so that instances come only from OpenBoard, which fills in index and handle
        /// after construction.
        /// </summary>
        private PCIe3660()
        {
            index = -1;
            handle = IntPtr.Zero;
            analogInputEventArgs = new AnalogInputEventArgs();

            interruptFunctionHandler = new DllImport.InterruptFunctionEventHandler(InterruptFunction);
            GC.KeepAlive(interruptFunctionHandler);
        }

        /// <summary>
        /// Closes the board when the caller did not call Dispose.
        /// </summary>
        ~PCIe3660()
        {
            Dispose();
        }

        /// <summary>
        /// Closes the board once the caller has finished with it.
        /// </summary>
        public void Dispose()
        {
            // After closing, index and handle are cleared, and SuppressFinalize stops the
            // finalizer from running Dispose a second time.
            DllImport.i_PCIe3660_CloseBoard(handle);
            index = -1;
            handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns null and writes a console message if the count fails, the index is out of range,
        /// or the open call fails. For example, with 2 boards, index 2 is rejected by the range
        /// check and index 1 is opened. The byte cast is lossless because the index is below a
        /// count that came from a byte.
        /// </summary>
        public static PCIe3660 OpenBoard(int index)
        {
            int boardNum = 0;
            IntPtr h = IntPtr.Zero;

            if ((boardNum = PCIe3660.GetBoardNumber()) == -1)
            {
                Console.WriteLine("GetBoardNumber failed");
                return null;
            }

            if (index < 0 || index >= boardNum)
            {
                Console.WriteLine("index not valid");
                return null;
            }

            if (DllImport.i_PCIe3660_OpenBoardViaIndex((byte)index, out h) != 0)
            {
                Console.WriteLine("i_PCIe3660_OpenBoardViaIndex failed");
                return null;
            }

            PCIe3660 board = new PCIe3660();

            board.index = index;
            board.handle = h;
            return board;
        }

        /// <summary>
        /// Widens the byte count, from 0 to 255, to int so that -1 can signal failure without
        /// clashing with a valid count.
        /// </summary>
        public static int GetBoardNumber()
        {
            byte boardNum = 0;

            if (DllImport.i_PCIe3660_GetNumberOfBoards(out boardNum) != 0)
            {
                return -1;
            }

            return boardNum;
        }

        /// <summary>
        /// The native callback: copies source, mask and size into the shared args object and raises
        /// the event. The handle and args pointer parameters are not read.
        /// </summary>
        private void InterruptFunction(IntPtr handle, uint source, uint mask, IntPtr args, uint argsSize)
        {
            analogInputEventArgs.InterruptMask = mask;
            analogInputEventArgs.ArgsSize = argsSize;
            analogInputEventArgs.InterruptSource = source;
            OnAnalogInputEventReceived(analogInputEventArgs);
        }

        /// <summary>
        /// Virtual so that a derived class can intercept events; nothing happens when there are no
        /// subscribers.
        /// </summary>
        protected virtual void OnAnalogInputEventReceived(AnalogInputEventArgs eventArgs)
        {
            if (AnalogInputEventReceived != null)
            {
                AnalogInputEventReceived(this, eventArgs);
            }
        }

        /// <summary>
        /// Registers the stored delegate with the native side; the event fires only after this
        /// call. ResetBoardIntRoutine removes the registration.
        /// </summary>
        public int SetBoardIntRoutine()
        {
            return DllImport.i_PCIe3660_SetBoardIntRoutine(handle, interruptFunctionHandler);
        }
        
        public int ResetBoardIntRoutine()
        {
            return DllImport.i_PCIe3660_ResetBoardIntRoutine(handle);
        }
        
        /// <summary>
        /// The digital I/O wrappers pass the stored handle and return the native status; the out
        /// value is filled in by the native call.
        /// </summary>
        public int ReadDigIn(out UInt16 value)
        {
            return DllImport.i_PCIe3660_ReadDigIn(handle, out value);
        }
        
        public int ReadDigOut(out UInt16 value)
        {
            return DllImport.i_PCIe3660_ReadDigOut(handle, out value);
        }

        public int WriteDigOut(UInt16 value)
        {
            return DllImport.i_PCIe3660_WriteDigOut(handle, value);
        }

        /// <summary>
        /// Sets up one analog module chosen by index; Read1AnalogInputModule and
        /// ReleaseAnalogInputModule use the same index.
        /// </summary>
        public int InitAnalogInputModule(byte moduleIndex, byte singleDiffMode, byte coupling, byte enableCurrentSource, byte gainSelection, byte dataRate)
        {
            return DllImport.i_PCIe3660_InitAnalogInputModule(handle, moduleIndex, singleDiffMode, coupling, enableCurrentSource, gainSelection, dataRate);
        }

        public int ReadSequenceData(uint size, byte[] data)
        {
            return DllImport.l_PCIe3660_ReadSequenceData(handle, size, data);
        }

        public int Read1AnalogInputModule(byte moduleIndex, out ulong value)
        {
            return DllImport.i_PCIe3660_Read1AnalogInputModule(handle, moduleIndex, out value);
        }

        public int ReleaseAnalogInputModule(byte moduleIndex)
        {
            return DllImport.i_PCIe3660_ReleaseAnalogInputModule(handle, moduleIndex);
        }

        /// <summary>
        /// The sequence calls take a module mask rather than a single index, so one call can cover
        /// several modules.
        /// </summary>
        public int InitAnalogInputModuleSequenceAcquisition(byte moduleMask, byte mode, uint compareValue, byte dataCounterMode, byte gateMode)
        {
            return DllImport.i_PCIe3660_InitAnalogInputModuleSequenceAcquisition(handle, moduleMask, mode, compareValue, dataCounterMode, gateMode);
        }

        /// <summary>
        /// Starts sequence acquisition for the masked modules; captured data is fetched with
        /// ReadSequenceData, and StopSequenceAcquisition takes the same mask.
        /// </summary>
        public int StartSequenceAcquisition(byte moduleMask)
        {
            return DllImport.i_PCIe3660_StartSequenceAcquisition(handle, moduleMask);
        }

        public int StopSequenceAcquisition(byte moduleMask)
        {
            return DllImport.i_PCIe3660_StopSequenceAcquisition(handle, moduleMask);
        }

        public int ReleaseSequenceAcquisition(byte moduleMask)
        {
            return DllImport.i_PCIe3660_ReleaseSequenceAcquisition(handle, moduleMask);
        }
    }
}
