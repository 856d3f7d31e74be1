using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FDA
{
	/// <summary>
	/// Reads a recorder card's EOFLOCAT.QAR marker table, copies the card's files into a dated
	/// working folder and rebuilds RAW.DAT and EOFLOCAT.QAR there. Results reach the caller only
	/// through the events below, each raised only when a handler is attached.
	/// </summary>
	public class TeledyneCard
	{
		#region Delegates
		public delegate void ErrorMessageEventHandler(string msg, string title);
		public delegate void BadCardMessageEventHandler();
		public delegate void InfoMessageEventHandler(string msg, string title);
		public delegate void TailInfoEventHandler(string msg);
		public delegate void SetProcessStatusEventHandler(int amount);
		public delegate void SetCopyStatusEventHandler(int amount);
		public delegate void SetResetStatusEventHandler(int amount);
		public delegate void SetStatusMessageEventHandler(string message);
		public delegate void WriteLogEventHandler(string msg);
		public delegate void WriteLogErrorEventHandler(Exception ex, string procedure);
		public delegate void TerminateAppFatalEventHandler();
		public delegate void TerminateAppNonFatalEventHandler();

		#endregion

		#region Class Level Declarations
		private bool emptyTeledyneCard;
		private string workingDirectory;
		private string tailNumber;																				//store the TailNumber
		private string dataDir;
		/// <summary>
		/// Slots 1 to 16 hold the sixteen 32-byte marker records; slots 0 and 17 are never filled.
		/// Record 1 describes RAW.DAT, record 3 is used as the start offset in MESSAGE.DAT and
		/// record 16 carries the checksum.
		/// </summary>
		private markerRecord[] arrRecord=new markerRecord[18];		//array to store marker records
		private string newLine = Environment.NewLine;							//new line to add to the End of Internal Text
		#endregion

		#region Events
		public event ErrorMessageEventHandler ErrorMessage;
		public event BadCardMessageEventHandler BadCard;
		public event InfoMessageEventHandler InfoMessage;
		public event TailInfoEventHandler TailInfo;
		public event SetProcessStatusEventHandler SetProcessStatus;
		public event SetStatusMessageEventHandler SetStatusMessage;
		public event SetResetStatusEventHandler SetResetStatus;
		public event WriteLogEventHandler WriteLog;
		public event WriteLogErrorEventHandler WriteLogError;
		public event TerminateAppFatalEventHandler TerminateAppFatal;
		public event TerminateAppNonFatalEventHandler TerminateAppNonFatal;
		#endregion

		#region Properties
		public bool EmptyTeledyneCard
		{
			get { return emptyTeledyneCard; }
		}

		public string WorkingDirectory
		{
			get { return workingDirectory; }
		} 
		#endregion

		public TeledyneCard(string dir)
		{
			dataDir = dir;
		}

		public TeledyneCard() { }

		/********************************************************
		* Function to Determine if the card in the PCMCIA Drive *
		* is a Teledyne Card, and on which side it is located   *
		* as well as the IdFlag Number for that card            *
		********************************************************/
		public bool ProcessCard(string driveName, string user, string address, string gateway, string workstationId,
			string workstationNumber, string email)
		{
			bool rc = false;
			string rcMessage, rcCaption;

			DriveInfo di = new DriveInfo(Path.GetPathRoot(driveName));
			if (SetStatusMessage != null) SetStatusMessage("Found a Teledyne Disk in drive: " + driveName);
			if (WriteLog != null) WriteLog("Found Teledyne Disk " + di.VolumeLabel + " in drive: " + driveName);
			// CheckTeledyne also sets emptyTeledyneCard, so it must run before the blank-card
			// branch below reads that flag.
			if (!CheckTeledyne(driveName))
			{
				//A problem in the PCMCIA Card File ie Corrupt checksum
				rcMessage="A serious error has been detected on this PCMCIA Card. An Email has been sent to the Northwind FOQA Office informing them that this card is being returned to them in the very near future. " + newLine +
									"Please send this card to the Northwind FOQA Office:" + address;
				rcCaption="Teledyne Error";
				// The email goes out before the error dialog is raised, so it is sent even if the
				// handler blocks.
				Utility.SendEmail("Teledyne Error", "A problem has been detected with a teledyne card in the " + gateway + " gateway on the " + workstationId + " workstation. The card is being returned to the FDA Support Office by User: " + user, email);
				if (ErrorMessage!=null) ErrorMessage(rcMessage, rcCaption);
			}
			else if (emptyTeledyneCard)
			{
				if (InfoMessage != null) InfoMessage("This Teledyne card appears to be blank and will now be reset", "Blank Card");
				if (WriteLog != null) WriteLog("Resetting the PCMCIA card even through it appeared to be a valid blank card");
				rc = true;  // It is a Teledyne Disk and it will be reset
			}
			else if (TeledyneTail(driveName)) //get the tail number
			{
				if (SetStatusMessage != null) SetStatusMessage("Processing Files ...");
				if (ProcessFiles(driveName, gateway, workstationNumber)) //if everything of major importance works then process the card files
				{
					if (SetStatusMessage != null) SetStatusMessage("Processing Complete");
					rc = true;  // Everything went ok
				}
				else//else send an error message
				{
					rcMessage="File Manipulation Error";
					rcCaption="Teledyne Card Error";
					if (ErrorMessage!=null) ErrorMessage(rcMessage, rcCaption);
					if (WriteLog != null) WriteLog("File Manipulation Error. Error in ProcessFiles");
				}
			}
			else
			{
				rcMessage="Unable to extract Tail Information";
				rcCaption="Teledyne Card Error";
				if (ErrorMessage!=null) ErrorMessage(rcMessage, rcCaption);
				if (WriteLog != null) WriteLog("Unable to extract Tail information. Error in TeledyneTail");
			}	

			return rc;
		}

		/************************************************
		* Check to determine the disk received from FPS *
		* contains at-least the minimum recorded data   *
		************************************************/
		private bool CheckTeledyne(string driveName)
		{
			bool rc = false;  // assume bad disk
			bool validDisk = true;  // this means that all the checks on the disk return valid, assume true
			// Stays true when both checksums fail, but in that case ProcessCard takes the error
			// branch first and never reads it.
			this.emptyTeledyneCard = true;  // assume true

			//EOFLOCAT.QAR Check- It does not contain the sync word and is always 512 bytes long
			bool qarValid = VerifyChecksum(driveName + "EOFLOCAT.QAR");
			if (!qarValid && !VerifyChecksum(driveName + "EOFLOCAT.QA2"))
			{
				if (ErrorMessage!=null) ErrorMessage("The CheckSum for the EOFLOCAT.QAR and QA2 files are both corrupt", "FDA CheckSum Error");
				if (WriteLog != null) WriteLog("The CheckSum for the EOFLOCAT.QAR and QA2 files are both corrupt");
				validDisk = false;
			}

			if (validDisk)   // if the checksum was ok then get the BOF and EOF and check for empty disk
			{
				rc = true;

				// A corrupt QAR gives way to its QA2 copy.
				GetBOFEOF(driveName + (qarValid ? "EOFLOCAT.QAR" : "EOFLOCAT.QA2"));   //  read in EOFLOCAT.QAR and fill markerRecord struct array
				// Equal begin and end markers for RAW.DAT mean no data was recorded since the last
				// reset.
				if (arrRecord[1].bofMarker == arrRecord[1].eofMarker)    //  mark RAW.DAT has no data
				{
					this.emptyTeledyneCard = true;
				}
				else
				{
					this.emptyTeledyneCard = false;
				}
			}

			return rc;
		}

		/**********************************************************
		* Function to verify CheckSum given a filename            *
		* This function reads the 480 bytes returns cumulative    *
		* integer and compares it with return checksum number at  *
		* location 508 and 509 in the file which is EOFLOCAT.QAR  *
		**********************************************************/
		private bool VerifyChecksum(string filename)
		{	
			bool rc = false;
			BinaryReader binReader;
			int i;
			int calcChecksum=0;
			try
			{
				// Any open failure, including a missing file, is caught below and raises the fatal
				// terminate event rather than just returning false.
				binReader=new BinaryReader(new FileStream(filename,FileMode.Open,FileAccess.Read),Encoding.Default);

				// The sum wraps to 0 when it passes 65535, not by modulo. For example 65500 plus
				// 100 gives 0, not 64.
				for(i=1;i<=480;i++)
				{
					calcChecksum=calcChecksum + binReader.ReadByte();	//read first 480 bytes and compute checksum

					//if the checksum reaches limit of 64k then insert a 0 value
					if(calcChecksum>65535)
						calcChecksum=0;
				}
				calcChecksum++;			//increment the cumulative checksum by 1
			
				//now read the checksum stored in the file itself
				//what is stored is a two-byte hexadecimal type: 0000 to FFFF

				binReader.BaseStream.Position=508;	//go to position 508 in the file
				// The stored value is little-endian: bytes 0x34 then 0x12 at 508 and 509 give
				// "12"+"34", which is 0x1234. Each byte is padded to two hex digits so a low byte
				// such as 0x05 still fills its place.
				string lowByteHex = binReader.ReadByte().ToString("X");	//Read the byte, convert it to decimal and then convert that to its hex-decimel equivalent 
				if (lowByteHex.Length.Equals(1))
					lowByteHex="0" + lowByteHex;	//if hex length==1 then pad 0 in front to make it 2 bytes
				string highByteHex = binReader.ReadByte().ToString("X");
				if (highByteHex.Length.Equals(1))
					highByteHex="0" + highByteHex;
				// The total plus one must match this stored value exactly.
				int fileChecksum=int.Parse(highByteHex+lowByteHex,System.Globalization.NumberStyles.HexNumber);
				
				binReader.Close();	//close it down;

				if(calcChecksum==fileChecksum)	//the computed checksum must be equal to file checksum then only then the file is considered as valid
					rc = true;			
			}
			catch(Exception ex)
			{
				if(WriteLogError != null) WriteLogError(ex,"cardTeledyne.CheckTeledyne");
				if(TerminateAppFatal != null) TerminateAppFatal();
			}
			
			return rc;
		}

		/**************************************
		* Get begin/end offsets for RAW.DAT   *
		**************************************/
		private void GetBOFEOF(string locatfile)
		{
			try
			{
				int index;
				BinaryReader binReader=new BinaryReader(new FileStream(locatfile,FileMode.Open,FileAccess.Read),Encoding.Default);	//Create the reader instance
				//for all 16 records of the marker information file
				for(index=1;index<=16;index++)
				{
					arrRecord[index].data=binReader.ReadChars(24);			//read the title (24 bytes in length)
					arrRecord[index].bofMarker=binReader.ReadInt32();		//read the bofMarker (4 bytes in length)
					arrRecord[index].eofMarker=binReader.ReadInt32();		//read the eofMarker (4 bytes in length)
				}
				//close it down
				binReader.Close();
			}
			catch(Exception ex)
			{
				if(WriteLogError != null) WriteLogError(ex,"cardTeledyne.GetBOFEOF");
				if(TerminateAppNonFatal != null) TerminateAppNonFatal();
			}	
		}

		/*******************************************************
		* Function to find out the tail number on the teledyne *
		* This function returns the tail number if found.      *
		* If not found then appropriate error message          *
		* So before proceeding,Critical that TailNumber is     *
		* valid: Can be found at marker record=4. Data has     *
		* 4 COMM channels with 30 bytes for each COMM channel  *
		********************************************************/
		private bool TeledyneTail(string driveName)
		{
			string buffer;
			long length;
			BinaryReader binReader;
			string fileName;
			bool rc = false;
						
			// The tail number is taken from text of the form N, three digits, then UP, matched
			// case-sensitively.

			// The five leading spaces stand in for the five characters that each later read
			// carries over.
			buffer="     ";							//most important, preload the buffer with initial data

			fileName=driveName+"MESSAGE.DAT";		//the filename is in the root of the disk

			try
			{
				binReader=new BinaryReader(new FileStream(fileName,FileMode.Open,FileAccess.Read),Encoding.Default);
				length=binReader.BaseStream.Length;
				// Scanning begins at record 3's begin marker, so GetBOFEOF must already have
				// filled arrRecord.
				binReader.BaseStream.Seek(arrRecord[3].bofMarker,SeekOrigin.Begin);	//set the file pointer to the begin marker of the message data

				//loop until Length of buffer is <0 or the control reaches end of file or when tailNumber becomes valid

				while((binReader.BaseStream.Position<length) && !rc)
				{
					//keep adding data to the buffer

					buffer=buffer + System.Text.Encoding.ASCII.GetString(binReader.ReadBytes(25));

					if (Regex.IsMatch(buffer, @"N\d{3}UP"))		//check to see if the tailnumber is valid
					{
						//you got the tail number. Extract it from buffer
						tailNumber=Regex.Match(buffer, @"N\d{3}UP").ToString();

						if (TailInfo != null) TailInfo(tailNumber);

						rc = true;
					}

					// The last 5 characters are kept so a 6-character tail number split across two
					// reads is still found. A 30-character buffer of 5 kept plus 25 new always
					// contains any match.
					buffer=buffer.Substring(buffer.Length-5,5);	//with every iteration shift the buffer by 30 bytes but leave 5 bytes at the end to create a overlap
				
				}

				binReader.Close();
			}
			catch(Exception ex)
			{
				if(WriteLogError != null) WriteLogError(ex,"cardTeledyne.TeledyneTail");
				
				if(TerminateAppNonFatal != null) TerminateAppNonFatal();
			}

			return rc;
		}



		/***************************************************
		* Copy Raw data from one disk to another and then  *
		* compute the checksum and update the file         *
		***************************************************/
		private bool ProcessFiles(string driveName, string gateway, string workstationNumber)
		{
			bool rc = false;  // assume bad condition exists
			int i;	//count parameter
			DateTime currDateTime;				//current date time
			DirectoryInfo cardDirectory;			//directory in the CF card (e.g. I:\)				
			BinaryReader binReader=null; 		//file containing RAW.DAT
			BinaryWriter binWriter=null;		//file containing RAW.DAT of card   
			BinaryWriter locatWriter=null;		//to change the EOFLOCAT.QAR (main)
			BinaryReader locatReader=null;
			int cursor;							//help in computing resultant file size
			int currOffset;						//new EOFLOCAT.QAR Offset
			byte myByte;						//store each sampled */
			int checksum=0;						//cumulative sum of the first 480 bytes of the EOFLOCATOR.QAR
			byte[] buf = new byte[2049];		//buffer into which the data is stored
			int iProgressBar;		
			DriveInfo di = new DriveInfo(driveName);

			try
			{
				//Initialize cardDirectory with the card's folder
				cardDirectory=new DirectoryInfo(driveName);

				//Get the current and Set the working directory 
				currDateTime=DateTime.Now;		//capture current time and date

				//working directory
				this.workingDirectory = dataDir + @"\" + tailNumber + @"_____" + String.Format("{0:yyyyMMdd}", currDateTime) + @"_" + String.Format("{0:HHmmss}", currDateTime) + @"_M_" + gateway + workstationNumber;
				
				Directory.CreateDirectory(this.workingDirectory);						//Create new directory

				//Copy all files except RAW.DAT from CF MCIA card to new working  dir
				iProgressBar = 0;

				foreach(FileInfo file in cardDirectory.GetFiles())
				{
					if(file.Name!="RAW.DAT")
					{
						// Names are lowered on copy, and CopyTo without overwrite throws if a file
						// with that name already exists. Each copied file adds 8 to the progress
						// value.
						file.CopyTo(WorkingDirectory + @"\" + file.Name.ToLower());			//Copy all files except RAW.DAT

						iProgressBar = iProgressBar + 8;
						if (SetProcessStatus != null) 
						{
							SetProcessStatus(iProgressBar);
						}
					}
					// EOFLOCAT.QAR is copied three times: once as eoflocat.qar, once as
					// eoflocat.org and once under the volume label with .CRD. Only the lower-cased
					// copy is rebuilt later.
					if(file.Name=="EOFLOCAT.QAR")
					{
						file.CopyTo(workingDirectory + @"\eoflocat.org");		//Create original file copy for reference.i.e. contains data for last raw.dat
						file.CopyTo(workingDirectory + @"\" + di.VolumeLabel + ".CRD");	//Create original file copy for reference.i.e. contains data for last raw.dat
					}
				}

				//Copy the raw file and manipulate during copy
				//Get the address of MarkerRecord[1].beginMarker  and MarkerRecord[1].EndMarker
				int beginOffset;
				int endOffset;

				beginOffset=arrRecord[1].bofMarker;					//This marks the beginning of the valid data that is to be built
				endOffset=arrRecord[1].eofMarker;

				binReader=new BinaryReader(new FileStream(driveName+"RAW.DAT",FileMode.Open,FileAccess.Read),Encoding.Default);
				binWriter=new BinaryWriter(new FileStream(workingDirectory+@"\RAW.DAT",FileMode.Create),Encoding.Default);

		
				
				/*
				* 1)If "endOffset" is <"beginOffset" then do the following:
				*	i)Read from beginOffset till end of raw file
				*  ii)Read from 0 to endOffset
				* 2)If "endOffset" =="beginOffset" then do the following:
				*	i)Read from 0 to endOffset
				*/

				if(endOffset<beginOffset)
				{
					currOffset=0;

					binReader.BaseStream.Position=beginOffset;
					cursor=beginOffset;
					
					long fileLength = binReader.BaseStream.Length;

					//first loop
					while(binReader.BaseStream.Position+2048<=fileLength)
					{
						buf=binReader.ReadBytes(2048);
						binWriter.Write(buf);

						currOffset=currOffset+2048;		//keep track of new EOFLOCAT.QAR Offset
					}

					while(binReader.BaseStream.Position+1<=fileLength)
					{
						myByte=binReader.ReadByte();
						binWriter.Write(myByte);
						currOffset=currOffset+1;		//keep track of new EOFLOCAT.QAR Offset 
					}

					iProgressBar = iProgressBar + 20;
					if (SetProcessStatus != null) 
					{
						SetProcessStatus(iProgressBar);
					}
				
					binReader.BaseStream.Position=0;
					cursor=0;

					//second loop
					while(cursor+2048<=endOffset+1)
					{
						buf=binReader.ReadBytes(2048);
						binWriter.Write(buf);

						cursor=cursor+2048;
						currOffset=currOffset+2048;	//keep track of new EOFLOCAT.QAR Offset
					}

					// Byte reads continue while cursor <= endOffset; the end marker byte itself is
					// included.
					while(cursor+1<=endOffset+1)
					{
						myByte=binReader.ReadByte();
						binWriter.Write(myByte);
						cursor=cursor+1;
						currOffset=currOffset+1;	//keep track of new EOFLOCAT.QAR Offset
					}

					iProgressBar = iProgressBar + 20;
					if (SetProcessStatus != null) 
					{
						SetProcessStatus(iProgressBar);
					}
				
				}
				else //else endoffset>=beginOffset
				{
					//initialize current offset and seek to begin of the file and start loading upto endOffset
					currOffset=0;
					binReader.BaseStream.Position=0;
					cursor=0;
				
					//loop
					while(cursor+2048<=endOffset+1)
					{
						buf=binReader.ReadBytes(2048);
						binWriter.Write(buf);

						cursor=cursor+2048;
						currOffset=currOffset+2048;	//keep track of new EOFLOCAT.QAR Offset
					}

					iProgressBar = iProgressBar + 20;
					if (SetProcessStatus != null) 
					{
						SetProcessStatus(iProgressBar);
					}
				
					while(cursor+1<=endOffset+1)
					{
						myByte=binReader.ReadByte();
						binWriter.Write(myByte);
						cursor=cursor+1;
						currOffset=currOffset+1;	//keep track of new EOFLOCAT.QAR Offset
					}		

					iProgressBar = iProgressBar + 20;
					if (SetProcessStatus != null) 
					{
						SetProcessStatus(iProgressBar);
					}
				}

				//after 2 loops (from 1) fill 6 amplification bits of 0x20

				char[] fill= new char[]{' ',' ',' ',' ',' ',' '};
				binWriter.Write(fill);			//write the 6 amplification bytes

				currOffset=currOffset+6;	//keep track of new EOFLOCAT.QAR Offset
				binReader.Close();
				binWriter.Close();

				iProgressBar = iProgressBar + 2;
				if (SetProcessStatus != null) 
				{
					SetProcessStatus(iProgressBar);
				}
				//Update the EOFLOCAT.QAR file
				//Create new MarkerRecod[1] with 0 and currOffset (i.e EOFLOCAT.QAR newoffset)

				//Note that we do not need to modify text and bof values as they always be 0 and marker record index always remains 1
				this.arrRecord[1].bofMarker=0;
				this.arrRecord[1].eofMarker=currOffset;

				locatWriter=new BinaryWriter(new FileStream(workingDirectory+@"\EOFLOCAT.QAR",FileMode.Open),Encoding.Default);

				//first rewrite EOFLOCAT.QAR for MarkerInfoRecord[1]
				locatWriter.Seek(0,SeekOrigin.Begin);
				// Only record 1, the first 32 bytes, is rewritten. The other records keep their
				// values from the copied card file.
				locatWriter.Write(arrRecord[1].data);
				locatWriter.Write(arrRecord[1].bofMarker);
				locatWriter.Write(arrRecord[1].eofMarker);
				locatWriter.Close();
				
				//No sir need to change any thing else in MakerInfoRecords 1-16
				//Now recalculate checksum for first 480 bytes
				locatReader=new BinaryReader(new FileStream(workingDirectory+@"\EOFLOCAT.QAR",FileMode.Open),Encoding.Default);

				//calculate new CheckSum
				for(i=1;i<=480;i++)
				{
					checksum=checksum + locatReader.ReadByte();	//read first 480 bytes and compute checksum

					//if the checksum reaches limit of 64k then insert a 0 value
					if(checksum>65535)
						checksum=0;
				}
	
				checksum++;			//increment the cumulative checksum by 1
				locatReader.Close();

				//Update the EOFLOCAT.QAR record [16] with new eof and ccrc sums
				arrRecord[16].eofMarker=checksum;

				iProgressBar = iProgressBar + 1;
				if (SetProcessStatus != null) 
				{
					SetProcessStatus(iProgressBar);
				}

				//Write to Working EOFLOCAT.QAR
				locatWriter=new BinaryWriter(new FileStream(workingDirectory + @"\EOFLOCAT.QAR",FileMode.Open),Encoding.Default);
				// Writing from byte 481 puts title bytes 1 to 23 there, so the begin marker lands
				// at 504 and the end marker at 508. The checksum therefore sits at 508 and 509,
				// outside the 480 summed bytes.
				locatWriter.BaseStream.Position=481;
				locatWriter.Write(arrRecord[16].data,1,23);
				locatWriter.Write(arrRecord[16].bofMarker);
				locatWriter.Write(arrRecord[16].eofMarker);
				locatWriter.Close();

				if (SetProcessStatus != null) 
				{
					SetProcessStatus(100);
				}
				rc = true;
				if (WriteLog != null) WriteLog("File Manipulation Complete");
			}
			catch(IOException ex)
			{
				
				if(binReader!=null)	
					binReader.Close();
				if(binWriter!=null)
					binWriter.Close();
				if(locatReader!=null)
					locatReader.Close();		//They must be closed even in case of failure
				if(locatWriter!=null)
					locatWriter.Close();
		
				if(WriteLogError != null) WriteLogError(ex,"cardTeledyne.ProcessFiles");				//write the erros encountered to error log

				
				if (Directory.Exists(workingDirectory))
					Directory.Delete(workingDirectory,true);

				// A write-protected card is recognised only by this exact message text, and then
				// raises BadCard instead of terminating.
				if(ex.Message.Equals("The media is write protected.\r\n"))
				{
					if(BadCard != null) BadCard();	//raise the bad card event
				}
				else
				{
					if(TerminateAppNonFatal != null) TerminateAppNonFatal();	//raise the terminate event
				}
			}
			catch(Exception ex)
			{
				if(binReader!=null)	
					binReader.Close();
				if(binWriter!=null)
					binWriter.Close();
				if(locatReader!=null)
					locatReader.Close();		//They must be closed even in case of failure
				if(locatWriter!=null)
					locatWriter.Close();
		
				if(WriteLogError != null) WriteLogError(ex,"cardTeledyne.ProcessFiles");				//write the erros encountered to error log

				// Removes the partly built working folder so that a failed run leaves no dated
				// folder behind.
				if(Directory.Exists(workingDirectory))
					Directory.Delete(workingDirectory,true);

				if(TerminateAppFatal != null) TerminateAppFatal();	//raise the terminate event
			}

			return rc;
		}
		/********************************************
		 * Function to reset the CF MCIA card       *
		 * so that can be reused again by the       *
		 * Teledyne                                 *
		 * When called it will remove all the previously*
		 * written files and create a fresh EOFLOCAT.QAR*
		 * and RAW.DAT files.                       *
		 * It will return a valid boolean:          *
		 * true==> proper Reset   false==>reset     *
		 * has certain problems.                    *
		 * However even in the case of problems it  *
		 * will try its best to create RAW.DAT and * 
		 * EOFLOCAT.QAR files                       *
		 ********************************************/
		public bool ResetCard(string driveName)
		{
			int checksum=0;
			bool rc=false;
			int i;


			if(SetResetStatus!=null) SetResetStatus(10);
			try
			{
				//Read the current  EOFLOCAT.QAR, or its QA2 copy when the QAR checksum is corrupt
				string locatfile = driveName+"EOFLOCAT.QAR";
				BinaryReader binReader=new BinaryReader(new FileStream(VerifyChecksum(locatfile) ? locatfile : driveName+"EOFLOCAT.QA2",FileMode.Open),Encoding.Default);

				//now read the MarkerRecords one by one
				for(i=1;i<=16;i++)
				{
					arrRecord[i].data=binReader.ReadChars(24);			//read the title (24 bytes in length)
					arrRecord[i].bofMarker=binReader.ReadInt32();		//read the bofMarker (4 bytes in length)
					arrRecord[i].eofMarker=binReader.ReadInt32();		//read the eofMarker (4 bytes in length)
				}

				binReader.Close();

				//initialize all appropriate markers to 0;
				this.arrRecord[1].bofMarker=0;
				this.arrRecord[1].eofMarker=0;
				this.arrRecord[2].bofMarker=0;
				this.arrRecord[2].eofMarker=0;
				this.arrRecord[3].bofMarker=0;
				this.arrRecord[3].eofMarker=0;
				this.arrRecord[4].bofMarker=0;
				this.arrRecord[4].eofMarker=0;
				this.arrRecord[5].bofMarker=0;
				this.arrRecord[5].eofMarker=0;

				if(SetResetStatus!=null) SetResetStatus(40);
				//write back to file;
				BinaryWriter binWriter=new BinaryWriter(new FileStream(locatfile,FileMode.Open),Encoding.Default);
			
				binWriter.Seek(0,SeekOrigin.Begin);

				for (i=1;i<=16;i++)
				{
					binWriter.Write(arrRecord[i].data);
					binWriter.Write(arrRecord[i].bofMarker);
					binWriter.Write(arrRecord[i].eofMarker);
				}

				binWriter.Close();

				//Now recalculate checksum for first 480 bytes
				binReader=new BinaryReader(new FileStream(locatfile,FileMode.Open),Encoding.Default);

				//calculate new CheckSum
				for(i=1;i<=480;i++)
				{
					checksum=checksum + binReader.ReadByte();	//read first 480 bytes and compute checksum

					//if the checksum reaches limit of 64k then insert a 0 value
					if(checksum>65535)
						checksum=0;
				}
	
				checksum++;			//insert valid checksum

				binReader.Close();
				arrRecord[16].eofMarker=checksum;
				if(SetResetStatus!=null) SetResetStatus(75);
				//write the checksum back to the file
				binWriter=new BinaryWriter(new FileStream(locatfile,FileMode.Open),Encoding.Default);
				// Uses the same layout as ProcessFiles, putting the checksum at bytes 508 and 509.
				binWriter.BaseStream.Position=481;
				binWriter.Write(arrRecord[16].data,1,23);
				binWriter.Write(arrRecord[16].bofMarker);
				binWriter.Write(arrRecord[16].eofMarker);
				binWriter.Flush();
				binWriter.Close();

				//Return true since CF Card was updated correctly
				rc=true;
				if(SetResetStatus!=null) SetResetStatus(80);


				// The main file is written first so the QA2 copy carries the new checksum.
				File.Copy(locatfile,driveName+"EOFLOCAT.QA2",true);
			

				//sleep for 3s (now becomes 60s) because it seems to have something to do with delayed synchronous writting of the file

				for (i = 1; i < 21; i++)
				{
					System.Threading.Thread.Sleep(3000);
					binReader=new BinaryReader(new FileStream(driveName+"EOFLOCAT.QAR",FileMode.Open),Encoding.Default);
					binReader.Close();								
					binReader=new BinaryReader(new FileStream(driveName+"EOFLOCAT.QA2",FileMode.Open),Encoding.Default);
					binReader.Close();		
					if(SetResetStatus!=null) 
					{
						SetResetStatus(80 + i);
					}
				}
				
			}
			catch(IOException ex)
			{
				if(WriteLogError != null) WriteLogError(ex,"cardTeledyne.ResetCard");
				// workingDirectory is set only by ProcessFiles. On a blank card it is null and
				// Directory.Exists returns false.
				if(Directory.Exists(workingDirectory))
					Directory.Delete(workingDirectory,true);
				if(ex.Message.Equals("The media is write protected.\r\n"))
				{
					if(BadCard != null) BadCard();	//raise the bad card event
				}
				else
				{
					if(TerminateAppNonFatal != null) TerminateAppNonFatal();	//raise the terminate event
				}
			}
			catch(UnauthorizedAccessException ex)
			{
				if(WriteLogError != null) WriteLogError(ex,"cardTeledyne.ResetCard");
				if(Directory.Exists(workingDirectory))
					Directory.Delete(workingDirectory,true);
				if(BadCard != null) BadCard();	//raise the bad card event
			}
			catch(Exception ex)
			{
				if(WriteLogError != null) WriteLogError(ex,"cardTeledyne.ResetCard");
				if(Directory.Exists(workingDirectory))
					Directory.Delete(workingDirectory,true);
				if(TerminateAppFatal != null) TerminateAppFatal();	//raise the terminate event
			}
			return rc;
		}

		private struct markerRecord
		{
			public int bofMarker;
			public int eofMarker;
			/// <summary>
			/// The MarshalAs attribute is never used here, because the struct is read and written
			/// field by field through BinaryReader and BinaryWriter.
			/// </summary>
			[MarshalAs(UnmanagedType.TBStr)]
			public char[] data;
		}
	}
}
