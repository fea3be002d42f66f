/*
 * Manages an FTP session on the shared `ftpClnt` object: logging in, listing, creating
 * directories, checking remote sizes, uploading and downloading single files, aborting and logging
 * out, plus small string, date, size and encoding helpers. A `Login` overload must succeed before
 * the transfer methods are useful, since it pushes server, port, credentials, passive mode, rate
 * limit and timeout into `ftpClnt` and records `bRestartSupported`, `ST_ServerURL` and `ST_Port`.
 * The transfer and size methods check `ftpClnt.Connected`, and several reconnect through
 * `ConnectHSFTP` when the connection drops. Failures are mostly caught, written with
 * `WriteLogFile` and turned into false, null, zero or empty results rather than rethrown. Tracing
 * through `WriteLogFile` is turned on when `strNpLog` is "True" or "Trans".
 */
namespace VelreVel
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;
	using System.IO;
	using System.Text;
	using System.Runtime.InteropServices.ComTypes;
	using Dart.PowerTCP.Ftp;

	public partial class TransferLibrary
	{
		#region "Login Section"

		/// <summary>
		/// Logs in with an account step. The server must answer REIN with 220, USER with 331, PASS
		/// with 332 and ACCT with 230, in that order. A non-230 reply to ACCT fills the quota error
		/// fields. On success, `bOKToRun` can be set from the SYST reply. Any early return skips
		/// the final log line and leaves `ST_ServerURL` and `ST_Port` unchanged.
		/// </summary>
		private bool Login(string strURL, int intPort, string sUser, string sPass, string sAcct, ref bool bOKToRun)
		{
			string strResult = null;
			string sFtpCode = null;
			bool bLoginResult = false;
			// Reset first, so every failure path reports false in `bOKToRun`.
			bOKToRun = false;
			


			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling Login().", 0);
			}

			try
			{
				// Connection settings go into `ftpClnt` before any command is sent. Throttle and
				// timeout are only set when positive, so zero or negative values keep whatever the
				// client already had.
				this.ftpClnt.Server = strURL;
				this.ftpClnt.ServerPort = intPort;
				this.ftpClnt.Username = sUser;
				this.ftpClnt.Password = sPass;
				this.ftpClnt.Account = sAcct;
				if (this.bUsePassive)
				{
					this.ftpClnt.Passive = true;
				}
				else
				{
					this.ftpClnt.Passive = false;
				}
				if (this.Throttle > 0)
				{
					this.ftpClnt.MaxTransferRate = Throttle;
				}
				if (this.Timeout > 0)
				{
					this.ftpClnt.Timeout = Timeout;
				}

				strResult = SendCommandToServer("REIN");
				sFtpCode = getFtpCode(strResult);
				// `getFtpCode` returns null for a missing or too-short reply, and null never
				// equals "220", so that case also fails here.
				if (sFtpCode != "220")
				{
					WriteLogFile("Excp(Login())(220). Err. Server did not respond Properly, Response : " + strResult, 0);
					return false;
				}

				strResult = SendCommandToServer("USER " + sUser);
				sFtpCode = getFtpCode(strResult);
				if (sFtpCode != "331")
				{
					WriteLogFile("Excp(Login())(331). Err. Server did not respond Properly, Response : " + strResult, 0);
					return false;
				}

				strResult = SendCommandToServer("PASS " + sPass);
				sFtpCode = getFtpCode(strResult);
				// This overload requires 332 after PASS, because an ACCT command follows. The
				// three-argument overload below instead requires 230 at this point.
				if (sFtpCode != "332")
				{
					WriteLogFile("Excp(Login())(332). Err. Server did not respond Properly, Response : " + strResult, 0);
					return false;
				}

				strResult = SendCommandToServer("ACCT " + sAcct);
				sFtpCode = getFtpCode(strResult);
				if (sFtpCode != "230")
				{
					// Runs for every non-230 ACCT reply, before the reply code is examined.
					miFailsafeIX = -1;
					strFTPURL = serverURL;
					ini_Culture = new INIFile(this.sCulturePath);
					// With no usable culture INI path, the display text is the fixed English
					// message.
					if(ini_Culture.path == null || string.IsNullOrEmpty(this.sCulturePath))
					{
						if (sFtpCode == "531")
						{
						// Each quota code sets all three error fields and logs. Only
						// `ST_ServerQuotaErrdisplay` may be localized, and the other two always
						// hold the English text.
						this.ST_ServerQuotaErrdisplay = "531 Account Suspended.";
							this.ST_ServerQuotaError = "531 Account Suspended.";
							this.TC_ServerQuotaError = "531 Account Suspended.";
							WriteLogFile(ST_ServerQuotaError, 0);
							return false;

						}
						if (sFtpCode == "536")
						{
						this.ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
				this.ST_ServerQuotaError = "536 Quota Exceeded.";
                this.TC_ServerQuotaError = "536 Quota Exceeded.";
				WriteLogFile(ST_ServerQuotaError, 0);
				return false;
			}
						if (sFtpCode == "538")
						{
						            this.ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
				this.ST_ServerQuotaError = "538 User Quota Exceeded.";
                this.TC_ServerQuotaError = "538 User Quota Exceeded.";
				WriteLogFile(ST_ServerQuotaError, 0);
				return false;
			}
						if (sFtpCode == "334")
						{
						            this.ST_ServerQuotaErrdisplay = "334 Trial Expired.";
				this.ST_ServerQuotaError = "334 Trial Expired.";
                this.TC_ServerQuotaError = "334 Trial Expired.";
				WriteLogFile(ST_ServerQuotaError, 0);
				return false;
			}
						// 530 sets only `TC_ServerQuotaError` and is not logged. Any other code
						// falls through to the generic log line and then to the return false
						// below.
						if (sFtpCode == "530")
						{
				this.TC_ServerQuotaError = "530 Login incorrect.";
				return false;
			}
						WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + strResult, 0);
					}
					
					else
					{
					// For any culture other than "English US", the display text is read from
					// section "frmRBBackupprogress" using keys ST_ServerQuotaError1 to 4, with the
					// English message as the default.
					if(sCulture != "English US")
					{
						if (sFtpCode == "531")
						{
						    this.ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmRBBackupprogress", "ST_ServerQuotaError1", "531 Account Suspended.");
							this.ST_ServerQuotaError = "531 Account Suspended.";
							this.TC_ServerQuotaError = "531 Account Suspended.";
							WriteLogFile(ST_ServerQuotaError, 0);
							return false;

						}
						if (sFtpCode == "536")
						{
								this.ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmRBBackupprogress", "ST_ServerQuotaError2", "536 Quota Exceeded.");
							   this.ST_ServerQuotaError = "536 Quota Exceeded.";
							   this.TC_ServerQuotaError = "536 Quota Exceeded.";
								WriteLogFile(ST_ServerQuotaError, 0);
								return false;
						}
						if (sFtpCode == "538")
						{
								this.ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmRBBackupprogress", "ST_ServerQuotaError3", "538 User Quota Exceeded.");
								this.ST_ServerQuotaError = "538 User Quota Exceeded.";
								this.TC_ServerQuotaError = "538 User Quota Exceeded.";
								WriteLogFile(ST_ServerQuotaError, 0);
								return false;
							}
						if (sFtpCode == "334")
						{
								this.ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmRBBackupprogress", "ST_ServerQuotaError4", "334 Trial Expired.");
								this.ST_ServerQuotaError = "334 Trial Expired.";
								this.TC_ServerQuotaError = "334 Trial Expired.";
								WriteLogFile(ST_ServerQuotaError,0);
								return false;
						}
						if (sFtpCode == "530")
						{
							this.TC_ServerQuotaError = "530 Login incorrect.";
							return false;
						}
						WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + strResult, 0);
					}
					else
					{
						if (sFtpCode == "531")
						{
						    this.ST_ServerQuotaErrdisplay = "531 Account Suspended.";
							this.ST_ServerQuotaError = "531 Account Suspended.";
							this.TC_ServerQuotaError = "531 Account Suspended.";
							WriteLogFile(ST_ServerQuotaError, 0);
							return false;

						}
						if (sFtpCode == "536")
						{
						this.ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
				this.ST_ServerQuotaError = "536 Quota Exceeded.";
                this.TC_ServerQuotaError = "536 Quota Exceeded.";
				WriteLogFile(ST_ServerQuotaError, 0);
				return false;
			}
						if (sFtpCode == "538")
						{
						            this.ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
				this.ST_ServerQuotaError = "538 User Quota Exceeded.";
                this.TC_ServerQuotaError = "538 User Quota Exceeded.";
				WriteLogFile(ST_ServerQuotaError, 0);
				return false;
			}
						if (sFtpCode == "334")
						{
						            this.ST_ServerQuotaErrdisplay = "334 Trial Expired.";
				this.ST_ServerQuotaError = "334 Trial Expired.";
                this.TC_ServerQuotaError = "334 Trial Expired.";
				WriteLogFile(ST_ServerQuotaError, 0);
				return false;
			}
						if (sFtpCode == "530")
						{
				this.TC_ServerQuotaError = "530 Login incorrect.";
				return false;
			}
						WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + strResult, 0);

					}
					}
					// Reached for any ACCT reply other than 230 that the chain above did not
					// already return on.
					return false;
				}
				// Set before the follow-up commands, so an exception from DoCheckRestart, PWD or
				// SYST is swallowed without logging, and the method still returns true with
				// `bOKToRun` left false.
				bLoginResult = true;
				this.ST_ServerQuotaError = "";
				bRestartSupported = DoCheckRestart();
				strResult = ftpClnt.SendCommand("PWD");
				strResult = ftpClnt.SendCommand("SYST");
				// Requiring a colon at index greater than zero guarantees that Split yields at
				// least two parts, so `arrResult[1]` (the text between the first and second colon)
				// exists.
				if ((strResult != null) && (strResult != "") && (strResult.IndexOf(':') > 0))
				{
					string[] arrResult;
					arrResult = strResult.Split(':');
					if (arrResult.Length > 0)
					{
						char[] r;
						r = arrResult[1].ToCharArray();
						// `bOKToRun` is true only when that segment has at least 26 characters and
						// the character at index 25 is '0'. Otherwise it stays false.
						if ((r.Length >= 26) && (r[25] == '0'))
						{
							bOKToRun = true;
						}

					}
				}

			}
			catch (Exception ex)
			{
				// Connection details are logged only when the failure happened before login
				// completed, and the password is always masked.
				if (!bLoginResult)
				{
					WriteLogFile("Excp(Login()). Ex -- " + ex.Message.ToString(), 0);
					WriteLogFile("Excp(Login()). URL -- " + strURL.ToString(), 0);
					WriteLogFile("Excp(Login()). Port -- " + intPort.ToString(), 0);
					WriteLogFile("Excp(Login()). Username -- " + sUser.ToString(), 0);								
					WriteLogFile("Excp(Login()). password -- ********", 0);
					WriteLogFile("Excp(Login()). Account -- " + sAcct.ToString(), 0);
				}
			}
			WriteLogFile("Login(). --> bConnected : " + bLoginResult.ToString(), 3);
			if (bLoginResult)
			{
				this.ST_ServerURL = strURL;
				this.ST_Port = Convert.ToString(intPort);
			}
			return bLoginResult;
		}



		/// <summary>
		/// Logs in without an account: REIN must return 220, USER 331 and PASS 230. This overload
		/// does not touch `bOKToRun` or the quota error fields. As in the overload above, an
		/// exception after `bLoginResult` is set is swallowed and the result is still true.
		/// </summary>
		private bool Login(string strURL, int intPort, string sUser, string sPass)
		{
			string strResult = null;
			string sFtpCode = null;
			bool bLoginResult = false;
           
			try
			{
				this.ftpClnt.Server = strURL;
				this.ftpClnt.ServerPort = intPort;
				this.ftpClnt.Username = sUser;
				this.ftpClnt.Password = sPass;
				if (this.bUsePassive)
				{
					this.ftpClnt.Passive = true;
				}
				else
				{
					this.ftpClnt.Passive = false;
				}
				if (this.Throttle > 0)
				{
					this.ftpClnt.MaxTransferRate = this.Throttle;
				}
				if (this.Timeout > 0)
				{
					this.ftpClnt.Timeout = this.Timeout;
				}
					 
				strResult = SendCommandToServer("REIN");
				sFtpCode = getFtpCode(strResult);
				if (sFtpCode != "220")
				{
					WriteLogFile("Exp(Login1())(220). Server did not respond Properly, Response: " + strResult, 0);
					return false;
				}

				strResult = SendCommandToServer("USER " + sUser);
				sFtpCode = getFtpCode(strResult);
				if (sFtpCode != "331")
				{
					WriteLogFile("Excp(Login1())(331). Server did not respond Properly, Response: " + strResult, 0);
					return false;
				}

				strResult = SendCommandToServer("PASS " + sPass);
				sFtpCode = getFtpCode(strResult);
				if (sFtpCode != "230")
				{
					WriteLogFile("Exp(Login1())(230). Server did not respond Properly, Response: " + strResult, 0);
					return false;
				}
				bLoginResult = true;
				WriteLogFile("Login1. Connected successfully!()", 3);
				bRestartSupported = DoCheckRestart();
				// Both replies are discarded here. Unlike the account overload, SYST is not
				// parsed.
				strResult = ftpClnt.SendCommand("PWD");
                strResult = ftpClnt.SendCommand("SYST");

			}
			catch (Exception ex)
			{
				if (!bLoginResult)
				{
					WriteLogFile("Excp(Login1()). Ex -- " + ex.Message.ToString(), 0);
					
						WriteLogFile("Excp(Login1()). URL -- " + strURL.ToString(), 0);
						WriteLogFile("Excp(Login1()). Port -- " + intPort.ToString(), 0);
						WriteLogFile("Excp(Login1()). Username -- " + sUser.ToString(), 0);
						WriteLogFile("Excp(Login1()). password -- ********", 0);
									
					
				}
			}
			if (bLoginResult)
			{
				this.ST_ServerURL = strURL;
				this.ST_Port = Convert.ToString(intPort);
			}
			return bLoginResult;
		}
		/// <summary>
		/// Pulls the three-digit reply code out of a server reply. For example, "331 Password
		/// required" gives "331". A null reply, or one too short for the substring, gives null (the
		/// short case is logged).
		/// </summary>
		private string getFtpCode(string sReply)
		{
			string sFtpCode = null;
			try
			{
				if ((strNpLog == "True") || (strNpLog == "Trans"))
				{
					WriteLogFile("Calling getFtpCode().", 0);
				}

				if (sReply != null)
				{
					// A reply starting with a carriage return has its first three characters
					// skipped before the code is read.
					if (sReply.StartsWith("\r"))
					{
						sFtpCode = sReply.Substring(3, 3);

					}
					else
					{
						sFtpCode = sReply.Substring(0, 3);
					}
				}
			}
			catch (Exception ex)
			{
				WriteLogFile("Excp(getFtpCode()). Reply: " + sReply + ", Ex : " + ex.Message, 0);
				sFtpCode = null;
			}
			return sFtpCode;
		}

		#endregion

		/// <summary>
		/// Returns the remote listing for `sListSpec`, or null on any failure, so callers must
		/// check for null before using the result.
		/// </summary>
		private Listing DoFTPListing(string sListSpec)
		{
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling DoFTPListing().", 0);
			}
			Listing RemoteListing = null;
			try
			{
				RemoteListing = ftpClnt.List(sListSpec, true);

			}
			catch (Exception ex)
			{
				RemoteListing = null;
				WriteLogFile("Excp(DoFTPListing()). Ex -- " + ex.Message.ToString(), 0);
				WriteLogFile("Excp(DoFTPListing()). ListSpec : " + sListSpec.ToString(), 0);
			}
			return RemoteListing;
		}
		/// <summary>
		/// Closes the session only if connected. It returns true when already disconnected, and
		/// false only when Close throws.
		/// </summary>
		public bool Logout()
		{
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling Logout().", 0);
			}

			try
			{
				if (ftpClnt.Connected)
				{
					//close
					WriteLogFile("Calling Logout() Begin" , 3);
					ftpClnt.Close();
					WriteLogFile("Calling Logout() End", 3);
				}
				return true;
			}
			catch (Exception ex)
			{
				WriteLogFile("Excp(Logout()). Ex -- " + ex.Message.ToString(), 0);
				return false;
			}


		}
		/// <summary>
		/// Passes the input and key straight to `DxxDecrypt`, so its result and its
		/// empty-on-failure behaviour carry through. In trace mode the input and result are logged
		/// while the key is masked.
		/// </summary>
		private string DxStringEncrypt(string strInput, string strKey)
		{
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling DxStringEncrypt().", 0);
			}
			string strRet = null;

			try
			{
				if ((strNpLog == "True") || (strNpLog == "Trans"))
				{
					WriteLogFile("DxStringEncrypt(). --> strInput : " + strInput, 0);
					WriteLogFile("DxStringEncrypt(). --> strKey : ********", 0);
				}
				strRet = DxxDecrypt(strInput, strKey);
				if ((strNpLog == "True") || (strNpLog == "Trans"))
				{
					WriteLogFile("DxStringEncrypt(). --> strRet : " + strRet, 0);

				}
			}
			catch (Exception ex)
			{
				strRet = "";
				WriteLogFile("Excp(DxStringEncrypt()). Ex -- " + ex.Message.ToString(), 0);
				WriteLogFile("DxStringEncrypt(). --> strInput : " + strInput, 0);
				WriteLogFile("DxStringEncrypt(). --> strKey : ********", 0);

			}
			return strRet;
		}

		/// <summary>
		/// Points `strLog` at Transfer.log in the LOG folder before tracing, so this method's trace
		/// lines land in that file when a folder is set.
		/// </summary>
		private void DoMkdir(string dirname)
		{
			if (this.ST_LOGFolder != null && this.ST_LOGFolder != "")
			{
				strLog = this.ST_LOGFolder + @"\" + "Transfer.log";
			}
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling DoMkdir().", 0);
				WriteLogFile("DoMkdir(). --> dirname : " + dirname, 0);
			}
			// Every MakeDirectory failure is swallowed, so callers cannot tell whether the
			// directory was created.
			try
			{
				ftpClnt.Invoke(FtpCommand.MakeDirectory, dirname);
			}
			catch (Exception)
			{
			}
		}
		private bool VerifyServerOld(string sFileName)
		{
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling VerifyServer().", 0);
				WriteLogFile("VerifyServer(). --> sFileName : " + sFileName, 0);
			}
			try
			{
				return true;
			}
			catch (Exception ex)
			{
				WriteLogFile("Excp(VerifyServer()). -- Ex : " + ex.Message, 0);
				WriteLogFile("VerifyServer(). --> sFileName : " + sFileName, 0);
				return true;
			}
		}
		/// <summary>
		/// Returns the remote size of `sFileName`, reconnecting through `ConnectHSFTP` first if
		/// needed. A result of 0 covers a failed reconnect and any exception as well as a genuinely
		/// empty file.
		/// </summary>
		private long VerifyServer(string sFileName,long PrepSize)
		{
			long VerifyServerSize = 0;
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling VerifyServer().", 0);
				WriteLogFile("VerifyServer(). --> sFileName : " + sFileName, 0);
			}
			try
			{
				if (this.ftpClnt.Connected)
				{
					VerifyServerSize = ftpClnt.GetSize(sFileName);
				}
				else
				{
                    if (ConnectHSFTP())
                    { VerifyServerSize = ftpClnt.GetSize(sFileName); }
				}
                return VerifyServerSize;
			}
			catch (Exception ex)
			{
				VerifyServerSize = 0;
				WriteLogFile("Excp(VerifyServer()). -- Ex : " + ex.Message, 0);
				WriteLogFile("VerifyServer(). --> sFileName : " + sFileName, 0);
				return VerifyServerSize;
			}
		}

		/// <summary>
		/// Probes restart support by invoking OptionsRestart with "10". Any exception means false.
		/// Login stores the result in `bRestartSupported`.
		/// </summary>
		private bool DoCheckRestart()
		{
			try
			{
				ftpClnt.Invoke(FtpCommand.OptionsRestart, "10");
			}
			catch
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Cancels the current transfer through the client. Errors are logged but not rethrown.
		/// </summary>
		public void AbortTransfer()
		{
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling AbortTransfer().", 0);
			}
			try
			{
				ftpClnt.AbortTransfer();
			}
			catch (Exception ex)
			{
				WriteLogFile("Excp(AbortTransfer()). Ex : " + ex.Message, 0);
			}

		}
		/// <summary>
		/// Aborts the whole client connection, and every exception is swallowed silently.
		/// </summary>
		public void AbortSession()
		{
			try
			{
				ftpClnt.Abort();
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Returns the text after whichever separator, '\' or '/', appears last. For example,
		/// "dir\sub/file.txt" gives "file.txt". With no separator both indexes are -1, so the whole
		/// string comes back.
		/// </summary>
		private static string GetFilename(string Path)
		{
			int Slash;
			int NixSlash;

			Slash = Path.LastIndexOf(@"\");
			NixSlash = Path.LastIndexOf("/");
			if (NixSlash > Slash)
			{
				Slash = NixSlash;
			}
			return Path.Substring(Slash + 1);
		}

		/// <summary>
		/// Returns everything up to and including the last '\' or '/'. For example, "/a/b.txt"
		/// gives "/a/". With no separator, Substring(0, 0) yields an empty string.
		/// </summary>
		private static string GetPath(string Filename)
		{
			int Slash;
			int NixSlash;

			Slash = Filename.LastIndexOf(@"\");
			NixSlash = Filename.LastIndexOf("/");
			if (NixSlash > Slash)
			{
				Slash = NixSlash;
			}
			return Filename.Substring(0, Slash + 1);
		}

		/// <summary>
		/// Replaces each of the nine characters &lt; &gt; " ? * \ / | : with an underscore. For
		/// example, "a:b?.txt" becomes "a_b_.txt".
		/// </summary>
		private static string GetSafeFileName(string Filename)
		{
			string s;
			string p;

			s = Filename;
			p = "_";
			s = s.Replace("<", p);
			s = s.Replace(">", p);
			s = s.Replace("\"", p);
			s = s.Replace("?", p);
			s = s.Replace("*", p);
			s = s.Replace(@"\", p);
			s = s.Replace("/", p);
			s = s.Replace("|", p);
			s = s.Replace(":", p);
			return s;
		}

		/// <summary>
		/// Matches the name case-insensitively. Any unrecognised name, including "ascii", gives
		/// ASCII, and a null argument throws from ToLower.
		/// </summary>
		private static Encoding GetEncoding(string encoding)
		{
			Encoding Enc;

			switch (encoding.ToLower())
			{
				case "default":
					Enc = Encoding.Default;
					break;
				case "unicode":
					Enc = Encoding.Unicode;
					break;
				case "utf7":
					Enc = Encoding.UTF7;
					break;
				case "utf8":
					Enc = Encoding.UTF8;
					break;
				default:
					Enc = Encoding.ASCII;
					break;
			}
			return Enc;
		}

		/// <summary>
		/// Turns a listing date such as "Mar 5 14:30" or "Mar 5 2019" into "M/d/yyyy h:mm tt" text.
		/// Any parse failure, including fewer than three tokens, gives the current time instead.
		/// </summary>
		private string FormatDate(string RawData)
		{
			DateTime myDate = DateTime.MinValue;
			try
			{
				string[] arrData = null;
				string myDateData = null;
				// Replace makes only one pass, so a run of three spaces still leaves a double
				// space, producing an empty token that shifts the fields.
				arrData = RawData.Replace("  ", " ").Split(' ');

				// A colon in the third token means it is a time with no year, so the current year
				// is assumed. Parsing uses the current culture through Convert.ToDateTime.
				if (arrData[2].IndexOf(":") != -1)
				{
					myDateData = System.DateTime.Now.Year.ToString();
					myDate = Convert.ToDateTime(arrData[0] + " " + arrData[1] + " " + myDateData + " " + arrData[2]);

					// A time-only date that lands in the future is taken as last year's. For
					// example, "Dec 20 10:00" read in January moves back 365 days.
					if (myDate > System.DateTime.Now)
					{
						myDate = myDate.Subtract(new TimeSpan(365, 0, 0, 0));
					}
				}
				else
				{
					// The third token is a year here, and the time is fixed at 12:00.
					myDateData = arrData[2];
					arrData[2] = "12:00";
					myDate = Convert.ToDateTime(arrData[0] + " " + arrData[1] + " " + myDateData + " " + arrData[2]);
				}
			}
			catch
			{
				myDate = System.DateTime.Now;
			}
			return myDate.ToString("M/d/yyyy h:mm tt");
		}

		/// <summary>
		/// Scales a byte count by 1024 per step, up to TB, and formats it with two decimals. If the
		/// conversion throws (for example, a value too large for Int64), the raw "N Bytes" text
		/// built first is returned.
		/// </summary>
		private static string FileSize(double dblSize)
		{
			double dblK = 1024;
			int i = 0;
			double dblCalc = dblSize;
			double dblTemp = dblSize;
			long lngCalc = 0;
			string sReturn = dblSize.ToString() + " Bytes";
			try
			{
				dblTemp = dblSize / dblK;
				// Convert.ToInt64 rounds to the nearest integer, with halves going to even. So 600
				// bytes gives 600/1024 = 0.586, which rounds to 1, and the result is "0.59 KB"
				// rather than bytes.
				lngCalc = Convert.ToInt64(dblTemp);

				// Trace for 1536: 1.5 rounds to 2, so `dblCalc` becomes 1.5 and i becomes 1. Next,
				// 1.5/1024 rounds to 0, ending the loop with "1.50 KB".
				while (lngCalc > 0)
				{
					dblCalc = dblTemp;
					++i;
					// Stops at the fourth division, so anything larger is still shown in TB.
					if (i == 4)
					{
						break;
					}
					dblTemp = dblCalc / dblK;
					lngCalc = Convert.ToInt64(dblTemp);
				}

				if (i == 0)
				{
					sReturn = dblSize.ToString("N2") + " Bytes";
				}
				else if (i == 1)
				{
					sReturn = dblCalc.ToString("N2") + " KB";
				}
				else if (i == 2)
				{
					sReturn = dblCalc.ToString("N2") + " MB";
				}
				else if (i == 3)
				{
					sReturn = dblCalc.ToString("N2") + " GB";
				}
				else if (i == 4)
				{
					sReturn = dblCalc.ToString("N2") + " TB";
				}
				else
				{
					sReturn = dblTemp.ToString("N2") + " Bytes";
				}
			}
			catch (Exception Exec)
			{
				WriteLogFile("Error in converting bytes to appropriate unit, Error: " + Exec.Message, 0);
			}
			return sReturn;
		}

		/// <summary>
		/// True when Convert.ToInt32 accepts the string. A null string converts to 0 and so counts
		/// as numeric, while text outside the Int32 range returns false.
		/// </summary>
		private bool chkForNumericValue(string num_Str)
		{
			try
			{
				Convert.ToInt32(num_Str);
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// True as soon as any character is above 0x7F, meaning non-ASCII. An empty string, or a
		/// null one (whose exception is swallowed), gives false.
		/// </summary>
		private static bool HasUnicodeChar(string strKey)
		{
			bool bHasChar = false;
			try
			{
				foreach (char ch in strKey.ToCharArray())
				{
					if (ch > '\u007F')
					{
						return (true);
					}
				}
			}
			catch (Exception)
			{
			}
			return bHasChar;
		}

		/// <summary>
		/// Calls `DxXCrypted` with mode 0, passing both strings by ref. Any exception becomes an
		/// empty string.
		/// </summary>
		private string DxxDecrypt(string strInput, string strKey)
		{
			try
			{
				return DxXCrypted(ref strInput, ref strKey, 0);

			}
			catch (Exception ex)
			{
				return "";
			}
		}
		/// <summary>
		/// Uploads one file from the start, because Restart is turned off. It returns false without
		/// reconnecting if the client is already disconnected. After a recognised connection-loss
		/// exception, it disconnects and retries the upload once, either on the still-open
		/// connection or after `ConnectHSFTP`.
		/// </summary>
		private bool Send_SessionInfoFile(string strSourceFile, string strFileName)
		{
			CallGC();
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling Send_SessionInfoFile().", 0);
				WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0);
				WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName, 0);
			}
			bool bPut;

			try
			{
				if (this.ftpClnt.Connected)
				{
                    this.ftpClnt.Restart = false;
					ftpClnt.Put(strSourceFile, strFileName);
					bPut = true;

				}
				else
				{
					if ((strNpLog == "True") || (strNpLog == "Trans"))
					{
						WriteLogFile("Ftp connection failed.", 0);
					}

					bPut = false;
				}
				return bPut;
			}
			catch (Exception ex)
			{
				// Connection loss is recognised by exact message text: the first two are compared
				// lower-cased and trimmed, the last two verbatim. Any other wording goes to the
				// general branch below.
				if (ex.Message.ToString().ToLower().Trim() == "an existing connection was forcibly closed by the remote host" ||
					ex.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed" ||
						ex.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out." ||
							ex.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond")
				{
					if (ftpClnt.Connected)
					{
						DisConnectFTP();
					}
					// Checked again after `DisConnectFTP`. The retry on the same connection
					// happens only if the client still reports connected.
					if (ftpClnt.Connected)
					{
						WriteLogFile("Send_SessionInfoFile(). --> ftpClnt.Connected = True", 0);
						try
						{
							ftpClnt.Put(strSourceFile, strFileName);
							return true;
						}
						catch (Exception ex2)
						{
							WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + ex2.Message.ToString(), 0);
							WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0);
							return false;
						}

					}
					WriteLogFile("Send_SessionInfoFile(). --> Ftp is disconnected.", 0);
					WriteLogFile("Send_SessionInfoFile(). --> Trying to reconnect ftp.", 0);
                    if (ConnectHSFTP())
					{
						WriteLogFile("Send_SessionInfoFile(). --> Ftp is re-connected.", 0);
						try
						{
							ftpClnt.Put(strSourceFile, strFileName);
							return true;
						}
						catch (Exception ex2)
						{
							WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + ex2.Message.ToString(), 0);
							WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0);
							return false;
						}

					}
					else
					{
						WriteLogFile("Send_SessionInfoFile(). --> Re-try failed.", 0);
						WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0);
						return false;
					}
				}

				else
					if (ex.Message.ToString().Replace(".", "").Trim() != "Operation in progress")
					{
						WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + ex.Message.ToString(), 0);
						WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0);
						WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName, 0);
					}
				return false;
			}
		}
		/// <summary>
		/// Uploads like `Send_SessionInfoFile` but logs every exception first, recognises only
		/// three connection-loss messages and does not reset Restart. An "Operation in progress"
		/// error gets one immediate retry without reconnecting.
		/// </summary>
		private bool Send_SessionInfoFile_Old(string strSourceFile, string strFileName)
		{
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling Send_SessionInfoFile().", 0);
				WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0);
				WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName, 0);
			}
			bool bPut;

			try
			{
				if (this.ftpClnt.Connected)
				{
					ftpClnt.Put(strSourceFile, strFileName);
					bPut = true;

				}
				else
				{
					if ((strNpLog == "True") || (strNpLog == "Trans"))
					{
						WriteLogFile("Ftp connection failed.", 0);
					}
					bPut = false;
				}
				return bPut;
			}
			catch (Exception ex)
			{
				WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + ex.Message.ToString(), 0);
				WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0);
				WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName, 0);
				if (ex.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed" ||
						ex.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out." ||
							ex.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond")
				{
					if (ftpClnt.Connected)
					{
						DisConnectFTP();
					}
					if (ftpClnt.Connected)
					{
						WriteLogFile("Send_SessionInfoFile(). --> ftpClnt.Connected = True", 0);
						try
						{
							ftpClnt.Put(strSourceFile, strFileName);
							return true;
						}
						catch (Exception ex2)
						{
							WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + ex2.Message.ToString(), 0);
							WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0);
							return false;
						}

					}
					WriteLogFile("Send_SessionInfoFile(). --> Ftp is disconnected.", 0);
					WriteLogFile("Send_SessionInfoFile(). --> Trying to reconnect ftp.", 0);
                    if (this.ConnectHSFTP())
                    { 
						WriteLogFile("Send_SessionInfoFile(). --> Ftp is re-connected.", 0);
						try
						{
							ftpClnt.Put(strSourceFile, strFileName);
							return true;
						}
						catch (Exception ex2)
						{
							WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + ex2.Message.ToString(), 0);
							WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0);
							return false;
						}

					}
					else
					{
						WriteLogFile("Send_SessionInfoFile(). --> Re-try failed.", 0);
						WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0);
						return false;
					}
				}

				else
					if (ex.Message.ToString().Replace(".", "").Trim() == "Operation in progress")
					{
						try
						{
							WriteLogFile("Send_SessionInfoFile(). Retry the file again. Filename : " + strSourceFile.ToString(), 0);

							ftpClnt.Put(strSourceFile, strFileName);

							return true;
						}
						catch (Exception ex3)
						{
							WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + ex3.Message.ToString(), 0);
							WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0);
							return false;

						}
					}
				return false;
			}
		}
		/// <summary>
		/// Downloads one remote file to a local path if connected, and returns false without
		/// reconnecting when not. After one of five recognised connection-loss messages it
		/// disconnects and retries once, on the same connection or after `ConnectHSFTP`.
		/// </summary>
		private bool Download_SessionInfoFile(string strRemoteFileName, string strLocalFileName)
		{
			if ((strNpLog == "True") || (strNpLog == "Trans"))
			{
				WriteLogFile("Calling Download_SessionInfoFile().", 0);
				WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
				WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
			}
			bool bDownload;

			try
			{
				if (this.ftpClnt.Connected)
				{
					ftpClnt.Get(strRemoteFileName, strLocalFileName);
					bDownload = true;
				}
				else
				{
					if ((strNpLog == "True") || (strNpLog == "Trans"))
					{
						WriteLogFile("Ftp connection failed.", 0);
					}

					bDownload = false;
				}
				return bDownload;
			}
			catch (Exception ex)
			{
				// The first three messages are compared lower-cased and trimmed, and the last two
				// must match exactly.
				if (ex.Message.ToString().ToLower().Trim() == "an established connection was aborted by the software in your host machine" || ex.Message.ToString().ToLower().Trim() == "an existing connection was forcibly closed by the remote host" ||
					ex.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed" ||
						ex.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out." ||
							ex.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond")
				{
					if (ftpClnt.Connected)
					{
						DisConnectFTP();
					}
					if (ftpClnt.Connected)
					{
						WriteLogFile("Download_SessionInfoFile(). --> ftpClnt.Connected = True", 0);
						try
						{
							ftpClnt.Get(strRemoteFileName, strLocalFileName);
							return true;
						}
						catch (Exception ex2)
						{
							WriteLogFile("Excp(Download_SessionInfoFile()). Ex -- " + ex2.Message.ToString(), 0);
							WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
							WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
							return false;
						}

					}
					WriteLogFile("Download_SessionInfoFile(). --> Ftp is disconnected.", 0);
					WriteLogFile("Download_SessionInfoFile(). --> Trying to reconnect ftp.", 0);
                    if (ConnectHSFTP())
					{
						WriteLogFile("Download_SessionInfoFile(). --> Ftp is re-connected.", 0);
						try
						{
							ftpClnt.Get(strRemoteFileName, strLocalFileName);
							return true;
						}
						catch (Exception ex2)
						{
							WriteLogFile("Excp(Download_SessionInfoFile()). Ex -- " + ex2.Message.ToString(), 0);
							WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
							WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
							return false;
						}

					}
					else
					{
						WriteLogFile("Download_SessionInfoFile(). --> Re-try failed.", 0);
						WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
						WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
						return false;
					}
				}
				else
					if (ex.Message.ToString().Contains("Request: PASV"))
					{
						ftpClnt.SendCommand("PASV");
					}

					else
						if (ex.Message.ToString().Replace(".", "").Trim() != "Operation in progress")
						{
							WriteLogFile("Excp(Download_SessionInfoFile()). Ex -- " + ex.Message.ToString(), 0);
							WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
							WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
						}

				return false;
			}
		}




	}
}
