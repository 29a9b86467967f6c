/*
 * Runs a connection to a device through the FTDI D2XX driver, opened by serial number and set to 8
 * data bits, 1 stop bit, no parity and no flow control. Connect configures the port before handing
 * over to the base class, and Send writes raw bytes and logs them. Receive polls the driver in
 * 1024-byte reads and cuts the incoming characters into newline-terminated lines, which DoBlock
 * queues under bufferLock and announces. A missing driver (NotSupportedException) and I/O failures
 * are rethrown as CommunicationException with a short key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.Communication
{
	internal class USB : Connection
	{
		private const string LOGGER_CATEGORY_ERROR = "Error.USB-FTDI";

		// Values
		private const int BLOCK_SIZE = 1024;

		private FTD2XX_NET.FTDI ftdi;


		public USB() : base()
		{
			type = "USB-FTDI";
		}

		/// <summary>
		/// Only this constructor creates the driver object; ListDevices makes its own, so it does
		/// not need this field.
		/// </summary>
		public USB(ConnectionInfo connInfo) : base(connInfo)
		{
			type = "USB-FTDI";
			ftdi = new FTD2XX_NET.FTDI();
		}
			
		public override Connection Create(ConnectionInfo connInfo)
		{
			return new USB(connInfo);
		}


		public override bool Connect()
		{
			try 
			{
				try
				{
					ftdi.OpenBySerialNumber(ConnectionInfo.SerialNumber);
				}
				catch (System.IO.IOException e)
				{
					throw new CommunicationException("UnableToOpenPort", e);
				}
	
				ftdi.SetBaudRate((uint)ConnectionInfo.BaudRate);
				ftdi.SetDataCharacteristics(FTD2XX_NET.FTDI.FT_DATA_BITS.FT_BITS_8, FTD2XX_NET.FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_NONE);
				ftdi.SetFlowControl(FTD2XX_NET.FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0x00, 0x00);
				// Read and write timeouts are 500 ms, and the 2 ms latency timer passes short
				// replies up quickly.
				ftdi.SetTimeouts(500, 500);
				ftdi.SetLatency(2);
	
				// The base connection starts only once the port is open and configured, and its
				// result is returned.
				return base.Connect();
			}
			catch(NotSupportedException e)
			{
				throw new CommunicationException("DriverNotInstalled", e);
			}
		}

		public override void Disconnect()
		{
			try 
			{	
				ftdi.Close();
			}
			catch (System.IO.IOException)
			{
			}
			catch(NotSupportedException)
			{
			}

			base.Disconnect();
		}

		public override void Abort()
		{
			Disconnect();
		}

		public override bool IsConnected
		{
			// Both the base state and the driver handle must report open.
			get { return (base.IsConnected && ftdi.IsOpen); }
		}

		public override int Send(byte[] data)
		{
			try 
			{
				uint count = 0;
				FTD2XX_NET.FTDI.FT_STATUS status = ftdi.Write(data, data.Length, ref count);
				if(status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
					throw new System.IO.IOException(status.ToString());

				// Each byte becomes one char for the log, so byte values map straight to code
				// points.
				StringBuilder sb = new StringBuilder();
				foreach (byte b in data)
					sb.Append((char)b);
				
				LogComms("USB-FTDI-TX: " + sb);
				return (int)count;
			}
			catch (System.IO.IOException e)
			{
				throw new CommunicationException("ConnectionError", e);
			}
			catch(NotSupportedException e)
			{
				throw new CommunicationException("DriverNotInstalled", e);
			}
		}

		public override IList<ConnectionInfo> ListDevices()
		{
			FTD2XX_NET.FTDI ftdi = new FTD2XX_NET.FTDI();
			uint numDevices = 0;
			ftdi.GetNumberOfDevices(ref numDevices);
			FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[numDevices];
			ftdi.GetDeviceList(ftdiDeviceList);

			List<ConnectionInfo> tmp = new List<ConnectionInfo>();
			foreach (FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE dev in ftdiDeviceList)
				tmp.Add(new ConnectionInfo(dev.Description, dev.SerialNumber, null));

			return tmp;
		}

		public override bool Listen()
		{
			throw new NotSupportedException();
		}

		protected override void Receive()
		{
			// Counts consecutive failed reads. A good read resets it, and the tenth failure in a
			// row logs a warning, disconnects and ends the loop.
			int errorLimiter = 0;
			try 
			{
				StringBuilder block = new StringBuilder();
				// Tested on each pass, so a Disconnect call from any thread stops the loop.
				while(base.IsConnected)
				{
					byte[] data = new byte[BLOCK_SIZE];
					uint bytesRead = 0;
					
					try
					{
						FTD2XX_NET.FTDI.FT_STATUS status = ftdi.Read(data, BLOCK_SIZE, ref bytesRead);
						if(status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
							throw new System.IO.IOException(status.ToString());
					
						errorLimiter = 0;
					}
					catch (System.IO.IOException e)
					{
						errorLimiter++;
						if(errorLimiter >= 10)
						{
							Logger.Warning(e, LOGGER_CATEGORY_ERROR, "Multiple receive errors", errorLimiter.ToString());
							errorLimiter = 0;
							Disconnect();
							break;
						}
					}

					// After an empty or failed read, the 10 ms sleep keeps the loop from spinning.
					if(bytesRead == 0)
						Thread.Sleep(10);
					else
					{
						for(int i=0; i<bytesRead; i++)
						{
							// Each byte is decoded on its own into one character, and the newline
							// stays in the block.
							block.Append(Extra.Converter.ENCODING.GetChars(data, i, 1)[0]);

							// Send the block to event
							if (data[i] == '\n')
							{
								DoBlock(block);
								block.Length = 0;
							}
						}
                    }
				}
			}
			catch (NotSupportedException e)
			{
				Logger.Exception(e, LOGGER_CATEGORY_ERROR);
			}
		}

		private void DoBlock(StringBuilder block)
		{
			// Empty blocks are dropped without an event.
			if (block.Length > 0)
			{
				lock (bufferLock)
				{
					// The line is queued before InvokeDataReceived, so handlers find it in buffer.
					buffer.Enqueue(block.ToString());
				}

				InvokeDataReceived();

				LogComms("USB-FTDI-RX: " + block);
			}
		}

		public override bool SupportsAutoDetect
		{
			get { return true; }
		}

		public override int Priority
		{
			get { return 30; }
		}

		public override ConnectionMethod Method
		{
			get { return ConnectionMethod.UsbDevice; }
		}

		public override string ToString()
		{
			return "USB";
		}
	}
}
