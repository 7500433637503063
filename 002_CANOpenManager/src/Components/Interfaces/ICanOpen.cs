/*
 * Abstraction of a CAN port driver in which every operation reports a CANOpenStatus. CanPortOpen
 * yields, through its out parameter, the integer handle that every other call except
 * CanPortLibraryInit takes.
 */
using System;
using System.Threading;
using CANOpenManager;

namespace CANOpenManager.Components.Interfaces
{
	public interface ICanOpen
	{
		CANOpenStatus CanPortBitrateSet(int handle, BitRate bitrate);
		CANOpenStatus CanPortLibraryInit();
		CANOpenStatus CanPortOpen(int port, out int handle);
		CANOpenStatus CanPortClose(int handle);
		CANOpenStatus CanPortGoBusOn(int handle);
		CANOpenStatus CanPortGoBusOff(int handle);
		CANOpenStatus CanPortWrite(int handle, int id, byte[] msg, uint dlc, uint flags);
		/// <summary>
		/// Delivers one received frame through out parameters: identifier, data bytes, data length
		/// code and flags.
		/// </summary>
		CANOpenStatus CanPortRead(int handle, out int id, out byte[] msg, out uint dlc, out uint flags);
		CANOpenStatus CanSetReadEventHandle(int handle, WaitHandle waitHandle);
		CANOpenStatus CanPortEcho(int handle, Boolean enabled);
		CANOpenStatus CanPortOpenFilter(int handle);
		CANOpenStatus CanPortSetNodeIDFilter(int handle, uint cobid);
		CANOpenStatus CanPortCloseFilter(int handle);
	}
}
