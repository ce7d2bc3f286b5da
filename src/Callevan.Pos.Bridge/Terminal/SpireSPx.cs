/*
 * Drives a card payment terminal over a persistent socket using a binary protocol in which every
 * message is framed with two 0x16 sync bytes and a big-endian length. Write adds that frame and
 * Read strips it. Each command (logon, logoff, reconciliation, firmware update, transaction,
 * offline flush) follows the same shape: write the command, wait for an Ack under a short timeout,
 * then loop reading messages through ProcessResponse until a Final or Error arrives, acknowledging
 * each intermediate or final message. ProcessResponse answers status, print, buzzer and
 * confirmation messages itself and raises the base-class events for them. Results are written into
 * TransactionDetail from binary fields and from receipt text, which is carried between messages in
 * _partialReceipt.
 */
#region References

using Callevan.Pos.Bridge.Utility;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

#endregion

namespace Callevan.Pos.Bridge.Terminal
{
  public class SpireSPx : TerminalBase
  {
    #region Members

    /// <summary>
    /// Default TCP port placed in TerminalConfiguration by the constructor.
    /// </summary>
    internal const int AutoDetectPort = 22000;
    /// <summary>
    /// Timeout applied to reads that wait for the terminal's Ack of a command, and to every write
    /// of an Ack or Nak reply.
    /// </summary>
    private const int SocketAckTimeout = 5000;
    /// <summary>
    /// Minimum gap between consecutive command writes (messages whose first byte is 0x08) and
    /// before closing. Write and Close sleep for the rest of this interval measured from
    /// _lastWrite.
    /// </summary>
    private const int CommandWriteDelay = 800;
    /// <summary>
    /// Largest number of bytes requested from the socket in one call while Read collects a message
    /// body.
    /// </summary>
    private const int ReadChunkSize = 0x8000;

    /// <summary>
    /// Classification that ProcessResponse returns for one received message. The command loops act
    /// only on Ack, Error, Intermediate and Final. Every other value, including None for an empty
    /// body, makes them read the next message.
    /// </summary>
    private enum ResponseType
    {
      None,
      Ack,
      Error,
      ConfirmationRequest,
      Intermediate,
      Final,
      SendString,
      ReceiptDetail,
      Unknown
    }

    /// <summary>
    /// Kind of confirmation the terminal asks for, taken from byte 2 of a 0x08 0x10 message in
    /// ProcessConfirmationResponse.
    /// </summary>
    private enum ConfirmationType : byte
    {
      ReceiptPrintedOkay = 0xe0,
      SignatureConfirmation = 0xe1,
      ReferralConfirmation = 0xe2,
      PinBypassConfirmation = 0xe3,
      AddressVerification = 0xe4,
      AvsCv2ResultConfirmation = 0xe5,
      RemoveReceiptConfirmation = 0xe6,
      MissingFieldObsolete = 0xf0,
      MissingField = 0xf1
    }

    /// <summary>
    /// Bit flags of the transaction options group. StartTransaction sends only OnlineRequired.
    /// DecodeTransactionResponse tests Chip, Contactless and Swipe to work out how the card was
    /// read.
    /// </summary>
    [Flags]
    private enum TransactionOptions : uint
    {
      Swipe = 4,
      Chip = 8,
      OnlineRequired = 16,
      Contactless = 256
    }

    /// <summary>
    /// Bits of the single configuration byte sent at logon. Both message bits are always set, and
    /// PrintOnPos is added when receipts are not printed on the terminal.
    /// </summary>
    [Flags]
    private enum EcrConfiguration : byte
    {
      PrintOnPos = 1,
      OutputMessageCode = 32,
      OutputMessageText = 64
    }

    /// <summary>
    /// Card scheme codes carried in transaction field 0x88, which MapCardType turns into the
    /// bridge's own CardType.
    /// </summary>
    private enum CardType : byte
    {
      EcKarteECash = 0,
      MasterCard = 1,
      AmericanExpress = 2,
      Visa = 3,
      Diners = 4,
      Jcb = 5,
      Maestro = 8,
      AirPlusCompany = 21,
      AirPlusCargo = 22,
      AirPlusCard = 23,
      BahnCard = 25,
      AllCard = 96,
      EcKarte = 98,
      SystemData = 99,
      PCard = 26,
      GeldKarte = 27,
      ComfortCard = 28,
      ShoppingCard = 29,
      PaydayCard = 30,
      Bsw = 31,
      FamilyDent = 32,
      ShoppingPlus = 33,
      TelecashKundenkarte = 34,
      AllcashKundenkarte = 35,
      Uta = 49,
      Routex = 50,
      Dkv = 51,
      GdB = 52,
      Lomo = 53,
      Laser = 208,
      Switch = 209,
      Solo = 210,
      Electron = 211,
      Delta = 212,
    }

    /// <summary>
    /// Time of the most recent framed write. Write updates it and Close also reads it to enforce
    /// CommandWriteDelay.
    /// </summary>
    private DateTime _lastWrite = DateTime.UtcNow;
    /// <summary>
    /// Receipt text received so far that has not yet reached its end marker (0xb6). DecodePrintData
    /// starts each message from it and stores the unfinished remainder back.
    /// </summary>
    private string _partialReceipt = string.Empty;

    #endregion

    #region Properties

    /// <summary>
    /// Connection state is the raw socket state only. It does not depend on IsLoggedIn.
    /// </summary>
    public override bool IsConnected => IsSocketConnected;

    #endregion

    #region Constructor

    /// <summary>
    /// Declares a persistent connection with a receipt printer, currency selection, POS-only mode,
    /// reconciliation and firmware update support.
    /// </summary>
    public SpireSPx()
    {
      TerminalCapabilities = new TerminalCapabilities(this)
      {
        ConnectionType = ConnectionType.Persistent,
        HasReceiptPrinter = TriState.True,
        SupportsCurrencySelection = true,
        SupportsPosOnlyMode = true,
        SupportsReconciliation = true,
        SupportsFirmwareUpdate = true,
      };
      // The default password "000000" meets the six-digit check in Login. The timeouts are later
      // assigned to ReadTimeout by the command loops, in the same unit as SocketAckTimeout.
      TerminalConfiguration = new TerminalConfiguration(this)
      {
        Port = AutoDetectPort,
        Password = "000000",
        PrintReceiptsOnTerminal = false,
        PrintWidth = 18,
        LoginTimeout = 3000,
        SharedLoginTimeout = 20000,
        TransactionTimeout = 600000
      };
    }

    #endregion

    #region Methods

    /// <summary>
    /// Applies the same command spacing before closing, so the socket is not closed within
    /// CommandWriteDelay of the last write.
    /// </summary>
    public override void Close()
    {
      Debug(MethodInfo.GetClassAndMethod(), "Closing");

      // Example: if the last write was 300 ms ago, this sleeps 500 ms before base.Close runs.
      var ms = (DateTime.UtcNow - _lastWrite).TotalMilliseconds;
      if (ms < CommandWriteDelay)
      {
        Thread.Sleep(CommandWriteDelay - (int)ms);
      }

      base.Close();
    }

    /// <summary>
    /// Uses the base result when it succeeds. Otherwise it may ask the terminal to flush stored
    /// offline transactions, then asks the base class once more with a forced refresh.
    /// </summary>
    public override bool GetPostTransactionDetail(bool forceRefresh)
    {
      if (base.GetPostTransactionDetail(forceRefresh))
      {
        return true;
      }

      // No further lookup is attempted while the transaction is still running.
      if (TransactionDetail.TransactionResult == TransactionResult.InProgress)
      {
        return false;
      }

      // The offline flush runs only on a forced refresh of a contactless transaction that has no
      // cross reference yet.
      if (forceRefresh && TransactionDetail.CardInputMethod == CardInputMethod.Contactless && string.IsNullOrEmpty(TransactionDetail.CrossReference))
      {
        SendOfflineTransaction();
        return base.GetPostTransactionDetail(true);
      }

      return false;
    }

    /// <summary>
    /// Sends the logon command, which carries the password, receipt handling, status mask, currency
    /// and text-handling TLVs. It then reads the Ack and the logon responses until a Final arrives.
    /// Returns false on validation failure, an Error response or any exception, and in the last
    /// case stores the exception in LastError.
    /// </summary>
    public override bool Login()
    {
      try
      {
        Debug(MethodInfo.GetClassAndMethod(), "Logging in");

        // The password must be exactly six digits because it is packed as BCD into three bytes.
        // Example: "123456" is parsed to 123456 and written as three BCD bytes.
        if (!Regex.IsMatch(TerminalConfiguration.Password, "^[0-9]{6}$"))
        {
          Debug(MethodInfo.GetClassAndMethod(), "Bad password");
          LastError = new ApplicationException("Bad password");
          return false;
        }
        int password = int.Parse(TerminalConfiguration.Password);

        // The currency code must be exactly three digits, as an ISO 4217 numeric code, because it
        // is packed as BCD into two bytes.
        if (!Regex.IsMatch(TerminalConfiguration.CurrencyCode, "^[0-9]{3}$"))
        {
          Debug(MethodInfo.GetClassAndMethod(), "Bad currency code");
          LastError = new ApplicationException("Bad currency code");
          return false;
        }
        short currencyCode = short.Parse(TerminalConfiguration.CurrencyCode);

        using (MemoryStream ms = new MemoryStream())
        {
          using (BinaryWriter bw = new BinaryWriter(ms))
          {
            bw.Write(new byte[] { 0x08, 0x02 });       // Fixed message type
            bw.Write(Bcd.GetBytes(password, 3));      // Password

            // The value is 96 (0x60) when printing on the terminal, and 97 (0x61) when PrintOnPos
            // is added because receipts go to the POS.
            var configuration = EcrConfiguration.OutputMessageCode | EcrConfiguration.OutputMessageText;
            if (!TerminalConfiguration.PrintReceiptsOnTerminal)
            {
              configuration |= EcrConfiguration.PrintOnPos;
            }
            bw.Write((byte)configuration);            // Configuration
            bw.Write(TerminalConfiguration.PrintWidth);  // Receipt print width

            // Status mask
            bw.Write(new byte[] { 0xa6, 0, 0 });      // Group 7
            bw.Write((byte)0x49);                     // Extended status codes
            bw.Write(Bcd.GetBytes(currencyCode, 2));  // ISO currency code for data messages

            // The TLV set differs by print mode. Printing on the POS adds tag 0x1f3a and uses text
            // attributes 0x5e instead of 0.
            TlvBuilder tlv;
            if (TerminalConfiguration.PrintReceiptsOnTerminal)
            {
              tlv = new TlvBuilder(new Tlv(0x1f39, new byte[] { 1 }),                     // AROW Text Handling: Enable handling of Text data messages
                                   new Tlv(0x1f3b, new byte[] { 0 }),                     // Text attributes
                                   new Tlv(0x1f3c, new byte[] { 0x0f }));                  // Display with big default font size and print with normal font size.
            }
            else
            {
              tlv = new TlvBuilder(new Tlv(0x1f39, new byte[] { 1 }),                     // AROW Text Handling: Used in all affirmative responses to data messages of type Text. Right shifted by 4 bits, this value indicates how the event shall be handled. B0 indicates automatic response timeout, which has to be set in byte B[3:2]. B1 inhibits the start of processing of an event while it is being displayed. B2 indicates that the event should be stored into the event queue. Value: 1 or 0
                                   new Tlv(0x1f3a, new byte[] { 0x0f }),                  // Display with big default font size and print with normal font size.
                                   new Tlv(0x1f3b, new byte[] { 0x5e }),                  // Text attributes: 0x1 Nulls shall be replaced
                                                                                          // with space characters when the string is 
                                                                                          // displayed and printed. 0x2 Fixed point with 
                                                                                          // a scale of two decimal points,
                                                                                          // 0x4 String is only displayed in PINpad mode,
                                                                                          // 0x8 String is only printed in receipt mode
                                   new Tlv(0x1f3c, new byte[] { 0x0f }));                 // Display with big default font size and print with normal font size.
            }
            // The serialised TLVs follow a 0x79 container tag with a single length byte, so the
            // length written is capped at 255.
            var data = tlv.ToArray();

            bw.Write((byte)0x79);           // MAPT container
            bw.Write((byte)Math.Min(data.Length, 255));      // Length 
            bw.Write(data);

            // All fields are buffered first and sent as a single framed message, so the terminal
            // receives the whole command at once.
            Write(ms.ToArray());
          }
        }

        // The Ack is awaited under the short timeout. The logon responses that follow use
        // LoginTimeout.
        ReadTimeout = SocketAckTimeout;
        var response = Read();

        switch (ProcessResponse(response))
        {
          case ResponseType.Ack:
            // Status, print and confirmation messages are handled inside ProcessResponse and fall
            // through this switch, so the loop keeps reading until an Error or Final appears.
            while (true)
            {
              ReadTimeout = TerminalConfiguration.LoginTimeout;
              response = Read();

              var responseType = ProcessResponse(response);
              switch (responseType)
              {
                case ResponseType.Error:
                  Debug(MethodInfo.GetClassAndMethod(), "Error");
                  return false;

                case ResponseType.Intermediate:
                case ResponseType.Final:
                  // Intermediate responses are decoded as well, so a software version reported in
                  // any of them reaches TerminalVersion. Each one is acknowledged before the next
                  // read.
                  DecodeLogonResponse(response);
                  WriteAck();
                  if (responseType == ResponseType.Final)
                  {
                    Debug(MethodInfo.GetClassAndMethod(), "Logged in");
                    IsLoggedIn = true;
                    return true;
                  }
                  break;
              }
            }

          case ResponseType.Error:
            Debug(MethodInfo.GetClassAndMethod(), "Error");
            return false;

          // Anything other than Ack or Error right after the command is treated as a sequence
          // failure. The catch below records it and Login returns false.
          default:
            throw new IOException("Response sequence error. Expected Ack");
        }
      }
      catch (Exception ex)
      {
        Debug(MethodInfo.GetClassAndMethod(), "Error: " + ex.Message);
        LastError = ex;
      }

      Debug(MethodInfo.GetClassAndMethod(), "Failed");
      return false;
    }

    /// <summary>
    /// Same exchange as Login, but the command is the bare two-byte type 0x08 0x03 with no body,
    /// and responses are acknowledged without decoding. IsLoggedIn is cleared only when a Final
    /// response arrives.
    /// </summary>
    public override bool Logout()
    {
      try
      {
        Debug(MethodInfo.GetClassAndMethod(), "Logging off");

        Write(new byte[] { 0x08, 0x03 });

        ReadTimeout = SocketAckTimeout;
        var response = Read();

        switch (ProcessResponse(response))
        {
          case ResponseType.Ack:
            while (true)
            {
              ReadTimeout = TerminalConfiguration.LoginTimeout;
              response = Read();

              var responseType = ProcessResponse(response);
              switch (responseType)
              {
                case ResponseType.Error:
                  Debug(MethodInfo.GetClassAndMethod(), "Error");
                  return false;

                case ResponseType.Intermediate:
                case ResponseType.Final:
                  WriteAck();
                  if (responseType == ResponseType.Final)
                  {
                    Debug(MethodInfo.GetClassAndMethod(), "Logged out");
                    IsLoggedIn = false;
                    return true;
                  }
                  break;
              }
            }

          case ResponseType.Error:
            Debug(MethodInfo.GetClassAndMethod(), "Error");
            return false;

          default:
            throw new IOException("Response sequence error. Expected Ack");
        }
      }
      catch (Exception ex)
      {
        Debug(MethodInfo.GetClassAndMethod(), "Error: " + ex.Message);
        LastError = ex;
      }

      return false;
    }

    /// <summary>
    /// Sends a reconciliation command with a zero operator password and waits through intermediate
    /// responses until the Final one. The loop uses TransactionTimeout because settlement can take
    /// as long as a transaction. Exceptions are kept in LastError and the method returns false.
    /// </summary>
    public override bool ReconcileTotals()
    {
      try
      {
        Clear();

        using (MemoryStream ms = new MemoryStream())
        {
          using (BinaryWriter bw = new BinaryWriter(ms))
          {
            bw.Write(new byte[] { 0x08, 0x11 });                      // Fixed message type
            bw.Write(Bcd.GetBytes(0, 3));                        // Operator password (not used)
            // Optional field 0x8a with value 0x01. This field is the only difference from the
            // command SendOfflineTransaction sends.
            bw.Write(new byte[] { 0x8a, 0x01 });                      // Settlement type not required
            Write(ms.ToArray());
          }
        }

        ReadTimeout = SocketAckTimeout;
        var response = Read();

        switch (ProcessResponse(response))
        {
          case ResponseType.Ack:
            while (true)
            {
              ReadTimeout = TerminalConfiguration.TransactionTimeout;
              response = Read();

              var responseType = ProcessResponse(response);
              switch (responseType)
              {
                case ResponseType.Error:
                  return false;

                case ResponseType.Intermediate:
                case ResponseType.Final:
                  WriteAck();
                  if (responseType == ResponseType.Final)
                  {
                    return true;
                  }
                  break;
              }
            }

          case ResponseType.Error:
            return false;

          default:
            throw new IOException("Response sequence error. Expected Ack");
        }
      }
      catch (Exception ex)
      {
        LastError = ex;
      }

      return false;
    }

    /// <summary>
    /// Asks the terminal to run an application update through its management system. It follows the
    /// same Ack-then-loop exchange as ReconcileTotals and returns true only when a Final response
    /// arrives.
    /// </summary>
    public override bool UpdateFirmware()
    {
      try
      {
        Clear();

        using (MemoryStream ms = new MemoryStream())
        {
          using (BinaryWriter bw = new BinaryWriter(ms))
          {
            bw.Write(new byte[] { 0x08, 0x1c });                      // Fixed message type
            bw.Write(new byte[] { 0x90, 0x04 });                      // TMS application update
            Write(ms.ToArray());
          }
        }

        ReadTimeout = SocketAckTimeout;
        var response = Read();

        switch (ProcessResponse(response))
        {
          case ResponseType.Ack:
            while (true)
            {
              ReadTimeout = TerminalConfiguration.TransactionTimeout;
              response = Read();

              var responseType = ProcessResponse(response);
              switch (responseType)
              {
                case ResponseType.Error:
                  return false;

                case ResponseType.Intermediate:
                case ResponseType.Final:
                  WriteAck();
                  if (responseType == ResponseType.Final)
                  {
                    return true;
                  }
                  break;
              }
            }

          case ResponseType.Error:
            return false;

          default:
            throw new IOException("Response sequence error. Expected Ack");
        }
      }
      catch (Exception ex)
      {
        LastError = ex;
      }

      return false;
    }

    /// <summary>
    /// Reads one framed message and returns its body without the sync bytes or the length. Throws
    /// IOException when the sync bytes are wrong or the body ends early.
    /// </summary>
    internal override byte[] Read()
    {
      // Every message must start with two 0x16 sync bytes.
      var header = Read(2);
      if (header[0] != 0x16 || header[1] != 0x16)
      {
        throw new IOException("Invalid response. Syncronisation error");
      }

      int len;
      header = Read(2);
      // A set top bit on the first length byte selects a four-byte length. Otherwise the length is
      // two bytes. Both are big-endian, hence the reversal on little-endian machines. Example:
      // 0x00 0x2A gives 42, and 0x80 0x01 0x00 0x00 gives 65536 once the top bit is masked off.
      if ((header[0] & 0x80) == 0x80)
      {
        // The two bytes already read become the high half of the four-byte length, and the next
        // two bytes are read into the low half.
        Array.Resize(ref header, 4);
        header[0] &= 0x7f;
        header[2] = ReadByte();
        header[3] = ReadByte();
        if (BitConverter.IsLittleEndian)
        {
          Array.Reverse(header);
        }
        len = BitConverter.ToInt32(header, 0);
      }
      else
      {
        if (BitConverter.IsLittleEndian)
        {
          Array.Reverse(header);
        }
        len = BitConverter.ToInt16(header, 0);
      }

      using (var data = new MemoryStream())
      {
        // The body is collected in pieces of at most ReadChunkSize. Each piece is subtracted by
        // its actual length, so a short read is followed by another read for the rest. A zero
        // length returns an empty array, which ProcessResponse reports as None.
        var remaining = len;
        while (remaining > 0)
        {
          var chunk = Read(Math.Min(remaining, ReadChunkSize));
          if (chunk == null || chunk.Length == 0)
          {
            throw new IOException("Invalid response. Incomplete message");
          }
          data.Write(chunk, 0, chunk.Length);
          remaining -= chunk.Length;
        }
        return data.ToArray();
      }
    }

    /// <summary>
    /// Builds and sends a sale or refund request for TransactionDetail.Amount, then processes
    /// terminal messages until the Final response and returns TransactionDetail.TransactionResult.
    /// Validation errors, Error responses and exceptions all return TransactionResult.Error.
    /// TerminalState is Busy for the whole call and is always reset to Idle in the finally block.
    /// </summary>
    internal override TransactionResult StartTransaction(string password)
    {
      try
      {
        TerminalState = TerminalState.Busy;

        if (!Regex.IsMatch(TerminalConfiguration.CurrencyCode, "^[0-9]{3}$"))
        {
          LastError = new ApplicationException("Bad currency code");
          throw new ArgumentException("Bad currency code");
        }
        short currencyCode = short.Parse(TerminalConfiguration.CurrencyCode);

        // The result is marked InProgress before anything is sent, so GetPostTransactionDetail
        // declines to act until the Final response is decoded. The local clock time is a starting
        // value that the terminal's time and date fields may replace.
        TransactionDetail.TransactionResult = TransactionResult.InProgress;
        TransactionDetail.TransactionTime = DateTime.Now;
        // Only OnlineRequired (16) is requested. After the reversal below it goes out as the
        // big-endian bytes 00 00 00 10.
        var options = TransactionOptions.OnlineRequired;

        using (MemoryStream ms = new MemoryStream())
        {
          using (BinaryWriter bw = new BinaryWriter(ms))
          {
            switch (TransactionDetail.TransactionType)
            {
              case TransactionType.Sale:
                bw.Write(new byte[] { 0x08, 0x04 });       // Fixed message type
                break;

              // Refunds need a six-digit merchant password sent as three BCD bytes after the
              // message type. If the check fails the exception is raised before anything is
              // written, so the partly built buffer is discarded.
              case TransactionType.Refund:
                bw.Write(new byte[] { 0x08, 0x17 });       // Fixed message type
                if (!Regex.IsMatch(password, "^[0-9]{6}$"))
                {
                  LastError = new ApplicationException("Bad password.");
                  throw new ArgumentException("Password required for refund transactions");
                }
                int merchantPassword = int.Parse(password);
                bw.Write(Bcd.GetBytes(merchantPassword, 3)); //Merchant password
                break;

              default:
                throw new ArgumentException("Invalid transaction type");
            }

            // The amount is packed as BCD into six bytes.
            bw.Write(Bcd.GetBytes(TransactionDetail.Amount, 6));   // Amount
            bw.Write(new byte[] { 0xda, 0xf0, 0xf4 });             // Transaction options group 
            // SPIRE specs state that bytes are little-endian for bit fields.
            // SPIRE's example code produces big-endian. So make some changes here.
            var bTransactionOptions = BitConverter.GetBytes((uint)options);
            if (BitConverter.IsLittleEndian)
            {
              Array.Reverse(bTransactionOptions);
            }
            bw.Write(bTransactionOptions, 0, 4);
            bw.Write((byte)0x49);                                 // Extended currency code (Space)
            bw.Write(Bcd.GetBytes(currencyCode, 2));              // ISO currency code for data messages

            TlvBuilder tlv;
            if (TerminalConfiguration.PrintReceiptsOnTerminal)
            {
              // Text attributes follow the logon choice: 0 when printing on the terminal, 0x5e
              // when receipts go to the POS.
              tlv = new TlvBuilder(new Tlv(0x1f3b, new byte[] { 0x00 }));                      // Text attributes
            }
            else
            {
              tlv = new TlvBuilder(new Tlv(0x1f3b, new byte[] { 0x5e }));                      // Text attributes
                                                                                               // 0x1 Nulls shall be replaced
                                                                                               // with space characters when the string is 
                                                                                               // displayed and printed. 
                                                                                               // 0x2 Fixed point with 
                                                                                               // a scale of two decimal points,
                                                                                               // 0x4 String is only displayed in PINpad mode,
                                                                                               // 0x8 String is only printed in receipt mode
            }
            var data = tlv.ToArray();

            bw.Write((byte)0x79);         // MAPT container
            bw.Write((byte)Math.Min(data.Length, 255));     // Length
            bw.Write(data);

            Write(ms.ToArray());
          }
        }

        // The Ack is awaited under the short timeout. All later messages may take up to
        // TransactionTimeout, because the customer interacts with the terminal between them.
        ReadTimeout = SocketAckTimeout;
        var response = Read();

        switch (ProcessResponse(response))
        {
          case ResponseType.Ack:
            while (true)
            {
              ReadTimeout = TerminalConfiguration.TransactionTimeout;
              response = Read();

              var responseType = ProcessResponse(response);
              switch (responseType)
              {
                case ResponseType.Error:
                  return TransactionResult.Error;

                case ResponseType.Intermediate:
                case ResponseType.Final:
                  // Intermediate responses are decoded too, so card and terminal fields may be
                  // filled before the outcome is known. Only the Final response sets the result.
                  DecodeTransactionResponse(response, responseType == ResponseType.Final);
                  WriteAck();
                  if (responseType == ResponseType.Final)
                  {
                    // Runs after the Final Ack so the post-transaction lookup happens once the
                    // terminal has finished the exchange. It can change TransactionDetail before
                    // its result is returned.
                    GetPostTransactionDetail(false);
                    return TransactionDetail.TransactionResult;
                  }
                  break;
              }
            }

          case ResponseType.Error:
            return TransactionResult.Error;

          default:
            throw new IOException("Response sequence error. Expected Ack");
        }
      }
      catch (Exception ex)
      {
        LastError = ex;
      }
      finally
      {
        TerminalState = TerminalState.Idle;
      }

      return TransactionResult.Error;
    }

    /// <summary>
    /// Frames a message body and sends it through the base socket writer. The length rule matches
    /// Read: bodies up to 0x7fff use a two-byte length, and larger ones use four bytes with the top
    /// bit set.
    /// </summary>
    internal override void Write(byte[] buffer)
    {
      // Only command messages (first byte 0x08) are spaced by CommandWriteDelay. Ack and Nak
      // replies (0x80, 0x84) are sent immediately so the terminal gets them in time.
      if (buffer.Length != 0 && buffer[0] == 0x08)
      {
        var ms = (DateTime.UtcNow - _lastWrite).TotalMilliseconds;
        if (ms < CommandWriteDelay)
        {
          Thread.Sleep(CommandWriteDelay - (int)ms);
        }
      }

      using (var ms = new MemoryStream())
      {
        ms.WriteByte(0x16);
        ms.WriteByte(0x16);
        // Example: a 40000-byte body (0x9C40) gets the length bytes 0x00 0x00 0x9C 0x40, and the
        // first byte becomes 0x80 to mark the long form.
        if (buffer.Length > 0x7fff)
        {
          var lenBuf = BitConverter.GetBytes(buffer.Length);
          if (BitConverter.IsLittleEndian)
          {
            Array.Reverse(lenBuf);
          }
          lenBuf[0] |= 0x80;
          ms.Write(lenBuf, 0, 4);
        }
        else
        {
          // Lengths up to 0x7fff fit a signed short with the top bit clear, so Read takes them as
          // the two-byte form.
          var lenBuf = BitConverter.GetBytes((short)buffer.Length);
          if (BitConverter.IsLittleEndian)
          {
            Array.Reverse(lenBuf);
          }
          ms.Write(lenBuf, 0, 2);
        }
        ms.Write(buffer, 0, buffer.Length);
        base.Write(ms.ToArray());
        // Set after every write, including Acks, so the next command waits CommandWriteDelay from
        // the most recent message of any kind.
        _lastWrite = DateTime.UtcNow;
      }
    }

    /// <summary>
    /// Turns an error class and code pair from bytes 3 and 4 of a final response into text. Unknown
    /// classes or codes return an empty string, so the caller may store an empty authorisation
    /// message.
    /// </summary>
    private string DecodeErrorCode(byte errorClass, byte errorCode)
    {
      switch (errorClass)
      {
        case 0xf4:
          if (errorCode == 0x4a)
          {
            return "Invalid print format";
          }
          return string.Empty;

        case 0xfc:
          switch (errorCode)
          {
            case 0x18:
              return "Printer error - Internal error";
            case 0x19:
              return "Command out of sequence";
            case 0x1b:
              return "Invalid amount";
            case 0x1f:
              return "No transactions in batch";
            case 0x20:
              return "Eagle eye not supported by terminal";
            case 0x22:
              return "Command not supported by terminal";
            case 0x24:
              return "Data could not be displayed";
            case 0x25:
              return "Error in Contactless/Pinpad comms";
            case 0x26:
              return "GPRS signal strength is not strong enough";
            case 0x28:
              return "Sensitive data detected in display data";
            case 0x2b:
              return "Printer error – make sure paper is loaded";
            case 0x2c:
              return "Card expired - Try another card";
            case 0x2d:
              return "Cancelled or timeout";
            case 0x38:
              return "Customer aborted online txn";
            case 0x3b:
              return "Fallback not allowed – Try another card";
            case 0x3d:
              return "Unsupported card";
            case 0x40:
              return "Transaction type blocked";
            case 0x45:
              return "Journal is full – Perform settlement";
            case 0x48:
              return "No transaction present for reprint";
            case 0x49:
              return "Transaction failed - Batch upload required";
            case 0x63:
              return "Amount below minimum pre-auth amount";
            case 0x64:
              return "Data entry aborted (Cancel key pressed)";
            case 0x67:
              return "TMS call failed - Please settle";
            case 0x6e:
              return "Cash not allowed";
            case 0x7a:
              return "Manual exchange rate update was not successful";
            case 0x85:
              return "PIN blocked";
            case 0x92:
              return "Timeout waiting for card read or data";
            case 0x93:
              return "Requested input is invalid";
            case 0xa3:
              return "Could not set date and time";
            case 0xeb:
              return "Transaction type not allowed";
            case 0xf4:
              return "Cash ceiling limit exceeded";
            case 0xf6:
              return "Transaction ceiling limit exceeded";
            case 0xf8:
              return "Acquirer disabled – Perform MAC reset";
            case 0xfa:
              return "Offline store full – Check comms";
          }
          return string.Empty;

        case 0xfe:
          switch (errorCode)
          {
            case 0x01:
              return "Contactless reader is not configured or connected";
            case 0x03:
              return "No Eagle Eye AID found";
            case 0x04:
              return "Invalid Voucher Data";
            case 0x07:
              return "Card data invalid - Data is not Eagle Eye card";
            case 0x12:
              return "Card data invalid – Track data is invalid";
            case 0x18:
              return "Pre valid card";
            case 0x1f:
              return "Invalid keyed data";
          }
          return string.Empty;
      }
      return string.Empty;
    }

    /// <summary>
    /// Walks the fields of a logon response from byte 5 onward. Each field starts with a one-byte
    /// tag. Fixed-size fields are skipped by their length, and field 0x60 supplies TerminalVersion.
    /// </summary>
    private void DecodeLogonResponse(byte[] response)
    {
      try
      {
        // Bytes 0 to 4 hold the message type and result bytes, so fields start at index 5. The
        // same offset is used in DecodeTransactionResponse.
        int i = 5;
        while (i < response.Length)
        {
          // An unrecognised tag consumes only its own byte, so scanning continues with the next
          // byte. Any indexing exception is caught and stored in LastError.
          switch (response[i++])
          {
            case 0x0c: // Time field
              i += 3;
              break;

            case 0x0d: // Date field
              i += 3;
              break;

            // The version is a length-prefixed ASCII value read with ByteArray.GetLLLVAR, and
            // count is added to skip past it.
            case 0x60: // Terminal software version
              int count;
              var bVersion = ByteArray.GetLLLVAR(response, i, out count);
              i += count;
              TerminalVersion = Encoding.ASCII.GetString(bVersion);
              break;

            // The MAPT container ends the scan because the loop index jumps to the end of the
            // message.
            case 0x79: // MAPT Container
              i = response.Length;
              break;
          }
        }
      }
      catch (Exception ex)
      {
        LastError = ex;
      }
    }

    /// <summary>
    /// Adds the text of a print-data message to the receipt being built. When an end marker arrives
    /// the completed receipt is passed to DecodeReceipt. Any unfinished text is kept in
    /// _partialReceipt for the next message. Exceptions are swallowed, so bad print data never
    /// stops a transaction.
    /// </summary>
    private void DecodePrintData(byte[] response)
    {
      try
      {
        // Bytes 0 to 2 are the message header, so a message of three bytes or fewer has no text.
        if (response.Length < 4)
        {
          return;
        }

        // Latin-1 maps each byte to the character with the same value, so the byte values 0xb6,
        // 0xb9 and 0xb0 can be compared directly.
        char[] chars = Encoding.Latin1.GetChars(response, 3, response.Length - 3);
        StringBuilder sb = new StringBuilder(_partialReceipt);
        // 0xb6 ends a receipt and 0xb9 is a line break. Other characters above 0xb0 are dropped,
        // and everything else is kept.
        foreach (char c in chars)
        {
          if (c == 0xb6)
          {
            DecodeReceipt(sb.ToString());
            sb = new StringBuilder();
          }
          else if (c == 0xb9)
          {
            sb.AppendLine();
          }
          else if (c <= 0xb0)
          {
            sb.Append(c);
          }
        }
        // Text received after the last end marker is held until the next print message continues
        // it.
        _partialReceipt = sb.ToString();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Scans one receipt line by line and fills TransactionDetail fields that are still empty, so
    /// the first value found for each field is kept. Merchant and terminal IDs are taken only from
    /// a receipt containing "MERCHANT COPY". Exceptions are swallowed.
    /// </summary>
    private void DecodeReceipt(string receipt)
    {
      try
      {
        var merchantCopy = receipt.Contains("MERCHANT COPY");
        // Lines are split on Environment.NewLine because DecodePrintData inserts line breaks with
        // AppendLine.
        foreach (string line in receipt.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
        {
          var l = line.Trim();

          if (merchantCopy)
          {
            if (TransactionDetail.MerchantId.IsEmpty())
            {
              TransactionDetail.MerchantId = FindReceiptLineItem(l, "MERCHANT ID:");
            }

            if (TransactionDetail.TerminalId.IsEmpty())
            {
              TransactionDetail.TerminalId = FindReceiptLineItem(l, "TERMINAL ID:");
            }
          }

          // Dates on the receipt are converted from MM/YY to YYMM. Example: the line "EXPIRY
          // 12/25" gives "2512".
          if (TransactionDetail.StartDate.IsEmpty())
          {
            TransactionDetail.StartDate = FindReceiptLineMmyy(l, "START ", 5);
          }

          if (TransactionDetail.ExpiryDate.IsEmpty())
          {
            TransactionDetail.ExpiryDate = FindReceiptLineMmyy(l, "EXPIRY ", 5);
          }

          if (TransactionDetail.AuthorisationCode.IsEmpty())
          {
            TransactionDetail.AuthorisationCode = FindReceiptLineItem(l, "AUTH:");
          }

          // An authorisation message is derived from the code found on the receipt only when none
          // has been set yet, for example by a referral.
          if (TransactionDetail.AuthorisationMessage.IsEmpty() && TransactionDetail.AuthorisationCode.IsNotEmpty())
          {
            TransactionDetail.AuthorisationMessage = "AUTH: " + TransactionDetail.AuthorisationCode;
          }

          if (TransactionDetail.ApplicationId.IsEmpty())
          {
            TransactionDetail.ApplicationId = FindReceiptLineItem(l, "AID:");
          }

          if (TransactionDetail.PanSequenceNumber.IsEmpty())
          {
            TransactionDetail.PanSequenceNumber = FindReceiptLineItem(l, "PAN SEQ NO:");
          }
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Returns the trimmed text after a case-insensitive prefix, or an empty string when the line
    /// does not start with it. Example: "AUTH: 123456" with "AUTH:" gives "123456".
    /// </summary>
    private string FindReceiptLineItem(string line, string target)
    {
      if (line.StartsWith(target, StringComparison.OrdinalIgnoreCase))
      {
        return line.Substring(target.Length).Trim();
      }
      return string.Empty;
    }

    /// <summary>
    /// Takes up to length characters after target and, when they contain an NN/NN pattern, swaps
    /// the two-digit halves around the slash. The Contains check is case-sensitive, while the
    /// IndexOf that finds the position ignores case.
    /// </summary>
    private string FindReceiptLineMmyy(string line, string target, int length)
    {
      if (line.Contains(target))
      {
        var start = line.IndexOf(target, StringComparison.OrdinalIgnoreCase) + target.Length;
        var value = line.Substring(start, Math.Min(length, line.Length - start)).Trim();
        if (Regex.IsMatch(value, "[0-9]{2}/[0-9]{2}"))
        {
          // Example: the value "03/27" yields "27" + "03" = "2703".
          return value.Substring(3, 2) + value.Substring(0, 2);
        }
      }
      return string.Empty;
    }

    /// <summary>
    /// Maps a terminal status message number to a TransactionStatus for OnStatusUpdate. A few
    /// numbers also update TransactionDetail. Unlisted numbers are DisplayOnly. An exception while
    /// reading the message text is stored in LastError and reported as StatusResponseError.
    /// </summary>
    private TransactionStatus DecodeStatusMessage(short messageNo, string message)
    {
      try
      {
        switch (messageNo)
        {
          case 1:      // Bad Cursor read
          case 2:      // Card read.
          case 3:      // Unknown track configuration.
          case 7:      // Unsupported Card.
          case 8:      // Invalid Track Data.
            return TransactionStatus.CardRejected;

          case 4:
            return TransactionStatus.Authorising;

          case 5:
            return TransactionStatus.Cancelling;

          case 9:      // EMV Card swiped
          case 13:     // Swipe card - Magstripe fallback indication
          case 34:     // Swipe card - Magstripe fallback indication (Contactless)
            return TransactionStatus.SwipeCard;

          case 6:
          case 11:
          case 12:
            return TransactionStatus.Diagnostic;

          case 14:
            return TransactionStatus.AwaitingCustomerInput;

          case 15:     // EMV card insert
          case 16:     // EMV card insert or swipe.
          case 33:     // Awaiting contactless card - Insert instruction
            return TransactionStatus.InsertCard;

          case 17:     // EMV card removal
          case 42:     // Remove contactless card
            return TransactionStatus.RemoveCard;

          case 19:     // Enter PIN
          case 36:     // Contactless card - Enter PIN CVM
          case 37:     // Contactless card - Enter PIN
          case 38:     // Contactless card - Use keypad for PIN
            return TransactionStatus.AwaitingPinInput;

          case 21:
            return TransactionStatus.Connecting;

          case 22:
          case 26:
          case 30:
            return TransactionStatus.Authorising;

          case 23:
          case 24:
          case 25:
            return TransactionStatus.CardAccepted;

          case 27:
          case 28:
          case 29:
          case 44:
            return TransactionStatus.Cancelling;

          // Number 39 also records that the PIN was verified.
          case 39:
            TransactionDetail.IsPinOk = true;
            return TransactionStatus.PinAccepted;

          case 40:     // Incorrect pin
          case 41:     // Incorrect pin - Card blocked.
          case 47:     // Online PIN Fail
            return TransactionStatus.PinFailed;

          case 48:
            return TransactionStatus.ApplicationSelect;

          // Message 0 is free text. It can carry the authorisation code or the referral phone
          // number. ProcessConfirmationResponse later passes the phone number to
          // OnProcessReferral.
          case 0:
            if (string.IsNullOrEmpty(message))
            {
              return TransactionStatus.DisplayOnly;
            }
            // Example: "APPROVAL 123456" is longer than 10 characters, so the text after the first
            // eight, trimmed, gives "123456". The code is taken only if none is set yet.
            if (message.Length > 10 && message.StartsWith("APPROVAL") && TransactionDetail.AuthorisationCode.IsEmpty())
            {
              TransactionDetail.AuthorisationCode = message.Substring(8).Trim();
            }
            // Example: "CALL: 0123 456" yields "0123 456" as the referral number.
            if (message.Length > 6 && message.StartsWith("CALL:"))
            {
              TransactionDetail.ReferralPhoneNumber = message.Substring(5).Trim();
            }
            return TransactionStatus.DisplayOnly;

          default:
            return TransactionStatus.DisplayOnly;
        }
      }
      catch (Exception ex)
      {
        LastError = ex;

        return TransactionStatus.StatusResponseError;
      }
    }

    /// <summary>
    /// Updates TransactionDetail from a transaction response. For a final response it first sets
    /// the result from bytes 3 and 4. It then walks the tagged fields from byte 5, storing card,
    /// terminal and EMV data and skipping the rest by their fixed or prefixed lengths. Parse errors
    /// in the field walk are stored in LastError and leave the earlier fields in place.
    /// </summary>
    private void DecodeTransactionResponse(byte[] response, bool isComplete)
    {
      if (isComplete)
      {
        TransactionDetail.IsComplete = true;
        // A first result byte of 0x27 means the second byte is the transaction outcome. Any other
        // value makes the two bytes an error class and code for DecodeErrorCode.
        if (response[3] == 0x27)
        {
          switch (response[4])
          {
            case 0x00:
              TransactionDetail.TransactionResult = TransactionResult.Authorised;
              break;

            case 0x01:
              TransactionDetail.TransactionResult = TransactionResult.Void;
              break;

            case 0x04:
              TransactionDetail.TransactionResult = TransactionResult.Declined;
              break;

            // Example: an outcome byte of 0x05 gives Error with the message "TRANSACTION RESULT:
            // 05".
            default:
              TransactionDetail.TransactionResult = TransactionResult.Error;
              TransactionDetail.AuthorisationMessage = string.Format("TRANSACTION RESULT: {0:X2}", response[4]);
              break;
          }
        }
        else
        {
          TransactionDetail.TransactionResult = TransactionResult.Error;
          TransactionDetail.AuthorisationMessage = DecodeErrorCode(response[3], response[4]);
          LastError = new Exception(TransactionDetail.AuthorisationMessage);
        }
      }

      try
      {
        // Unrecognised tags consume only their own byte, as in DecodeLogonResponse. The 0x79
        // container ends the scan.
        int i = 5;
        while (i < response.Length)
        {
          switch (response[i++])
          {

            case 0x29:    // Terminal ID
              // The terminal ID is four BCD bytes, shown as at least eight digits with leading
              // zeros.
              TransactionDetail.TerminalId = Bcd.GetInt32(response, i, 4).ToString("00000000");
              i += 4;
              break;

            case 0x9a:    // Local Public Key Data (Group 7)
              i += 6;
              break;

            case 0x87:    // Terminal's transaction counter
              TransactionDetail.ReceiptNumber = Bcd.GetInt32(response, i, 2);
              i += 2;
              break;

            case 0x03:    // Transaction Result Status
              i += 3;
              break;

            case 0x04:    // Transaction Amount
              i += 6;
              break;

            case 0x49:    // Transaction Options group
              i += 2;
              break;

            case 0x0b:    // Test Mode
              i += 3;
              break;

            // Three BCD bytes give hour, minute and second, which are merged with the date already
            // held. An invalid value leaves the time unchanged, and the finally block still
            // advances past the three bytes.
            case 0x0c:    // Time
              try
              {
                TransactionDetail.TransactionTime = new DateTime(TransactionDetail.TransactionTime.Year, TransactionDetail.TransactionTime.Month, TransactionDetail.TransactionTime.Day,
                                                     Bcd.GetInt32(response, i, 1), Bcd.GetInt32(response, i + 1, 1), Bcd.GetInt32(response, i + 2, 1));
              }
              catch
              {
              }
              finally
              {
                i += 3;
              }
              break;

            // Three BCD bytes in the order day, month, two-digit year, with 2000 added to the
            // year. They are merged with the time already held. Example: 25 12 24 gives 25
            // December 2024. An invalid date is ignored.
            case 0x0d:    // Date
              try
              {
                TransactionDetail.TransactionTime = new DateTime(Bcd.GetInt32(response, i + 2, 1) + 2000, Bcd.GetInt32(response, i + 1, 1), Bcd.GetInt32(response, i, 1),
                                                     TransactionDetail.TransactionTime.Hour, TransactionDetail.TransactionTime.Minute, TransactionDetail.TransactionTime.Second);
              }
              catch
              {
              }
              finally
              {
                i += 3;
              }
              break;

            // A leading zero byte means only the second BCD byte holds the sequence number.
            // Otherwise both bytes are used. The field is two bytes either way.
            case 0x17:    // Card Sequence Number
              TransactionDetail.PanSequenceNumber = response[i] == 0 ? Bcd.GetString(response, i + 1, 1) : Bcd.GetString(response, i, 2);
              i += 2;
              break;

            // Skipped by its own length prefix. The same len variable is reused by the later cases
            // in this switch.
            case 0xbf:    // Masked Card Data (group 7)
              int len;
              ByteArray.GetLLVAR(response, i, out len);
              i += len;
              break;

            // The card number is a length-prefixed BCD digit string. Trailing F padding is removed
            // and masked digits (A) become asterisks. Example: "4761AAAA0010F" becomes
            // "4761****0010".
            case 0x02:    // Pan
            case 0x22:    // PAN MaskDigits
              var bCardNo = ByteArray.GetLLVAR(response, i, out len);
              i += len;
              var sCardNo = Bcd.GetString(bCardNo);
              sCardNo = sCardNo.TrimEnd('F');
              sCardNo = sCardNo.Replace("A", "*");
              TransactionDetail.CardNumber = sCardNo;
              break;

            case 0x3b:    // (Masked) Track 2 Data
              i += 8;
              break;

            case 0xbd:    // Extended Group 7 data
              ByteArray.GetLLVAR(response, i, out len);
              i += len;
              break;

            case 0xba:    // PAN SEQ Number
              i += 5;
              break;

            // The merchant ID is 15 ASCII bytes with embedded nulls removed and the result
            // trimmed.
            case 0x2a:
              TransactionDetail.MerchantId = Encoding.ASCII.GetString(response, i, 15).Replace("\0", string.Empty).Trim();
              i += 15;
              break;

            // The expiry date is kept in YYMM form, the same form DecodeReceipt produces.
            case 0x0e:    // Card Expiry Date (YYMM)
              TransactionDetail.ExpiryDate = Bcd.GetString(response, i, 2);
              i += 2;
              break;

            case 0x60:    // Terminal Software Version
              ByteArray.GetLLLVAR(response, i, out len);
              i += len;
              break;

            case 0x88:    // Card type
              TransactionDetail.CardType = MapCardType(response[i]);
              i++;
              break;

            case 0x19:    // PIN Entry status.
              i++;
              break;

            case 0xa3:    // Receipt field skip optional field data group number
              i += 2;
              break;

            // The option flags come back length-prefixed. They are tested in the order chip,
            // contactless, swipe. If none is set the card is treated as keyed, which is what
            // GetPostTransactionDetail checks for contactless.
            case 0xda:
              var bOptions = ByteArray.GetLLVAR(response, i, out len);
              i += len;
              TransactionOptions options = (TransactionOptions)ByteArray.GetUInt16(bOptions, false);
              if ((options & TransactionOptions.Chip) == TransactionOptions.Chip)
              {
                TransactionDetail.CardInputMethod = CardInputMethod.Chip;
              }
              else if ((options & TransactionOptions.Contactless) == TransactionOptions.Contactless)
              {
                TransactionDetail.CardInputMethod = CardInputMethod.Contactless;
              }
              else if ((options & TransactionOptions.Swipe) == TransactionOptions.Swipe)
              {
                TransactionDetail.CardInputMethod = CardInputMethod.Swiped;
              }
              else
              {
                TransactionDetail.CardInputMethod = CardInputMethod.Keyed;
              }
              break;

            case 0xd9:    // Mandatory AID field
              i += 6;
              break;

            // The card details are an EMV TLV list. 9F06 gives the application identifier without
            // F padding. 9F26 gives the application cryptogram, prefixed with "9F27 value: " when
            // cryptogram information data is also present.
            case 0xd8:    // Card Details (EMV Tags)
              var bDetails = ByteArray.GetLLLVAR(response, i, out len);
              i += len;
              TlvBuilder tlvs = TlvBuilder.Parse(bDetails);
              Tlv tlv = tlvs[new byte[] { 0x9f, 0x06 }];
              if (tlv != null)
              {
                TransactionDetail.ApplicationId = Bcd.GetString(tlv.Value).TrimEnd('F');
              }
              tlv = tlvs[new byte[] { 0x9f, 0x26 }];
              if (tlv != null)
              {
                TransactionDetail.ApplicationCryptogram = Bcd.GetString(tlv.Value);
                tlv = tlvs[new byte[] { 0x9f, 0x27 }];
                if (tlv != null)
                {
                  TransactionDetail.ApplicationCryptogram = Bcd.GetString(tlv.Value) + ": " + TransactionDetail.ApplicationCryptogram;
                }
              }
              break;

            case 0xdb:    // Card Description
              var bDescription = ByteArray.GetLLVAR(response, i, out len);
              TransactionDetail.CardDescription = Encoding.ASCII.GetString(bDescription).Trim('\0');
              i += len;
              break;

            case 0xdc:    // Tip Amount
              ByteArray.GetLLVAR(response, i, out len);
              i += len;
              break;

            case 0x79:    // MAPT Container
              i = response.Length;
              break;
          }
        }
      }
      catch (Exception ex)
      {
        LastError = ex;
      }
    }

    /// <summary>
    /// Converts the terminal's card-type byte. Known international schemes map one to one. The
    /// listed regional and private schemes map to Other, and any byte without an enum member maps
    /// to Unknown.
    /// </summary>
    private Callevan.Pos.Bridge.CardType MapCardType(byte cardType)
    {
      try
      {
        switch ((CardType)cardType)
        {
          case CardType.MasterCard:
            return Callevan.Pos.Bridge.CardType.Mastercard;

          case CardType.AmericanExpress:
            return Callevan.Pos.Bridge.CardType.AmericanExpress;

          case CardType.Visa:
            return Callevan.Pos.Bridge.CardType.Visa;

          case CardType.Diners:
            return Callevan.Pos.Bridge.CardType.Diners;

          case CardType.Jcb:
            return Callevan.Pos.Bridge.CardType.JCB;

          case CardType.Maestro:
            return Callevan.Pos.Bridge.CardType.Maestro;

          case CardType.Laser:
            return Callevan.Pos.Bridge.CardType.Laser;

          case CardType.Switch:
            return Callevan.Pos.Bridge.CardType.MaestroUK;

          case CardType.Solo:
            return Callevan.Pos.Bridge.CardType.Solo;

          case CardType.Electron:
            return Callevan.Pos.Bridge.CardType.Electron;

          case CardType.Delta:
            return Callevan.Pos.Bridge.CardType.VisaDebit;

          case CardType.EcKarteECash:
          case CardType.AirPlusCompany:
          case CardType.AirPlusCargo:
          case CardType.AirPlusCard:
          case CardType.BahnCard:
          case CardType.PCard:
          case CardType.GeldKarte:
          case CardType.ComfortCard:
          case CardType.ShoppingCard:
          case CardType.PaydayCard:
          case CardType.Bsw:
          case CardType.FamilyDent:
          case CardType.ShoppingPlus:
          case CardType.TelecashKundenkarte:
          case CardType.AllcashKundenkarte:
          case CardType.Uta:
          case CardType.Routex:
          case CardType.Dkv:
          case CardType.GdB:
          case CardType.Lomo:
          case CardType.AllCard:
          case CardType.EcKarte:
          case CardType.SystemData:
            return Callevan.Pos.Bridge.CardType.Other;

          default:
            return Callevan.Pos.Bridge.CardType.Unknown;
        }
      }
      catch (Exception ex)
      {
        LastError = ex;
      }
      return Callevan.Pos.Bridge.CardType.Unknown;
    }

    /// <summary>
    /// Classifies one received message by its first byte and answers the messages that need an
    /// immediate reply. Final and Intermediate responses are not acknowledged here, because the
    /// caller decodes and acks them itself. Sets LastError for empty, negative or unexpected
    /// messages.
    /// </summary>
    private ResponseType ProcessResponse(byte[] response)
    {
      // Records whether a reply has already been sent. If an exception occurs the catch block
      // sends a Nak only when it has not, so the terminal never gets two replies to one message.
      var responseSent = false;

      // An empty body, which Read returns for a zero length, gives None. The command loops ignore
      // None and read again.
      if (response == null || response.Length == 0)
      {
        LastError = new ApplicationException("No response received");
        return ResponseType.None;
      }

      try
      {
        switch (response[0])
        {
          // A terminal Ack is valid only with a zero second byte. Any other value counts as an
          // error response.
          case 0x80:  // Acknowledge response
            responseSent = true;
            if (response[1] == 0)
            {
              return ResponseType.Ack;
            }
            LastError = new IOException("Response error. Invalid APRC on Ack.");
            return ResponseType.Error;

          // A negative reply. The reason code in the second byte is put into LastError as text,
          // and the caller sees Error.
          case 0x84:  // NAK Command Unknown
            responseSent = true;
            switch (response[1])
            {
              case 0x10:
                LastError = new ApplicationException("Command unknown.");
                break;

              case 0x11:
                LastError = new ApplicationException("Not logged in.");
                break;

              case 0x12:
                LastError = new ApplicationException("Bad password.");
                break;

              case 0x13:
              case 0x14:
                LastError = new ApplicationException("Procedure error.");
                break;

              case 0x15:
                LastError = new ApplicationException("Terminal engaged.");
                break;

              case 0x16:
                LastError = new ApplicationException("Transaction memory full.");
                break;

              default:
                LastError = new ApplicationException(string.Format("Error Code: 0x{0:X}", response[1]));
                break;
            }
            return ResponseType.Error;

          // A status update is acknowledged before decoding. If decoding then throws, no Nak
          // follows.
          case 0x06:  // Status update response
            responseSent = WriteAck();

            if (response[1] == 7)
            {
              // The message number is taken from bytes 6 and 7 and the display text from byte 8 to
              // the end. Both are passed to the status event after mapping.
              var messageNo = BitConverter.ToInt16(response, 6);
              var message = Encoding.ASCII.GetString(response, 8, response.Length - 8);
              var status = DecodeStatusMessage(messageNo, message);
              OnStatusUpdate(status, message);
              return ResponseType.SendString;
            }
            LastError = new ApplicationException(string.Format("Unexpected response code: 0x{0:X}", response[0]));
            return ResponseType.Unknown;

          // In 0x08 messages, 0x10 is a confirmation request answered inside
          // ProcessConfirmationResponse. 0x20 and 0x30 are the Final and Intermediate responses
          // that the caller acknowledges.
          case 0x08:  // Transaction response (Original format)
            switch (response[1])
            {
              case 0x10: // Confirmation or message field request response
                responseSent = true;
                return ProcessConfirmationResponse(response);

              case 0x20: // Final response
                return ResponseType.Final;

              case 0x30: // Intermediate Response
                return ResponseType.Intermediate;

              default:
                LastError = new ApplicationException(string.Format("Unexpected response code: 0x{0:X2}{1:X2}", response[0], response[1]));
                responseSent = WriteNakCommandUnknown();
                return ResponseType.Unknown;
            }

          // Print text is added to the pending receipt, and both text and buzzer messages are
          // acknowledged. ReceiptDetail is ignored by the command loops.
          case 0x04:  // Response message
            switch (response[1])
            {
              case 0x02: // Data (Text) message
                DecodePrintData(response);
                responseSent = WriteAck();
                return ResponseType.ReceiptDetail;

              case 0x04: // Sound (Buzzer) command
                responseSent = WriteAck();
                return ResponseType.ReceiptDetail;

              default:
                LastError = new ApplicationException(string.Format("Unexpected response code: 0x{0:X2}{1:X2}", response[0], response[1]));
                responseSent = WriteNakCommandUnknown();
                return ResponseType.Unknown;
            }

          // Unknown message types get a "command unknown" Nak (0x84 0x10). A body with a single
          // byte throws on response[1] and is answered by the catch block instead.
          default:
            LastError = new ApplicationException(string.Format("Unexpected response code: 0x{0:X2}{1:X2}", response[0], response[1]));
            responseSent = WriteNakCommandUnknown();
            return ResponseType.Unknown;
        }
      }
      catch (Exception ex)
      {
        LastError = ex;

        if (!responseSent)
        {
          WriteNak();
        }

        return ResponseType.Error;
      }
    }

    /// <summary>
    /// Answers a terminal confirmation request by asking the POS through the base-class callbacks,
    /// then sends an Ack or Nak accordingly. Every path writes exactly one reply and returns
    /// ConfirmationRequest, which the command loops skip over.
    /// </summary>
    private ResponseType ProcessConfirmationResponse(byte[] response)
    {
      switch ((ConfirmationType)response[2])
      {
        case ConfirmationType.ReceiptPrintedOkay:
          if (OnConfirmationRequest(Callevan.Pos.Bridge.ConfirmationType.ReceiptPrintedOkay, true))
          {
            WriteAck();
          }
          else
          {
            WriteNak();
          }
          break;

        // Transaction details are refreshed and the signature flag is set before the POS is asked,
        // so the handler can see them.
        case ConfirmationType.SignatureConfirmation:
          GetPostTransactionDetail(false);
          TransactionDetail.IsSignatureRequired = true;
          if (OnConfirmationRequest(Callevan.Pos.Bridge.ConfirmationType.SignatureOkay))
          {
            TransactionDetail.IsSignatureOk = true;
            WriteAck();
          }
          else
          {
            WriteNak();
          }
          break;

        // The referral phone number comes from an earlier "CALL:" status message. A non-empty code
        // entered at the POS is sent back as ASCII after the Ack bytes. An empty one declines with
        // a Nak.
        case ConfirmationType.ReferralConfirmation:
          TransactionDetail.IsReferred = true;
          GetPostTransactionDetail(false);
          var authorisationCode = OnProcessReferral("CALL AUTH CENTER", TransactionDetail.ReferralPhoneNumber);
          if (string.IsNullOrEmpty(authorisationCode))
          {
            WriteNak();
          }
          else
          {
            TransactionDetail.AuthorisationCode = authorisationCode;
            TransactionDetail.AuthorisationMessage = "AUTHORISED: " + authorisationCode;
            WriteAck(Encoding.ASCII.GetBytes(authorisationCode));
          }
          break;

        case ConfirmationType.PinBypassConfirmation:
          if (OnConfirmationRequest(Callevan.Pos.Bridge.ConfirmationType.AllowPinBypass))
          {
            WriteAck();
          }
          else
          {
            WriteNak();
          }
          break;

        // Address verification requests and their results are acknowledged without asking the POS.
        case ConfirmationType.AddressVerification:
          WriteAck();
          break;

        case ConfirmationType.AvsCv2ResultConfirmation:
          WriteAck();
          break;

        case ConfirmationType.RemoveReceiptConfirmation:
          if (OnConfirmationRequest(Callevan.Pos.Bridge.ConfirmationType.RemoveReceiptConfirmation, true))
          {
            WriteAck();
          }
          else
          {
            WriteNak();
          }
          break;

        // Bytes 3 and 4 name the missing field. Only cashback (00 0C) and field 00 E0 are
        // supplied. Every other field is recorded in LastError and declined with a Nak.
        case ConfirmationType.MissingFieldObsolete:
        case ConfirmationType.MissingField:
          if (response[3] == 0)
          {
            switch (response[4])
            {
              // The cashback amount from the POS is returned after tag 0xd9 as six BCD bytes
              // inside the Ack.
              case 0x0c:    // Cashback amount
                TransactionDetail.CashbackAmount = OnCashback();
                using (var ms = new MemoryStream())
                {
                  ms.WriteByte(0xd9);
                  ms.Write(Bcd.GetBytes(TransactionDetail.CashbackAmount, 6), 0, 6);
                  WriteAck(ms.ToArray());
                }
                return ResponseType.ConfirmationRequest;

              // The reply is tag 0xe0, then a two-character EBCDIC length, then the ASCII card
              // number when one is present.
              case 0xe0:    // Capture Card?
                string cardNumber = string.Empty;
                using (var ms = new MemoryStream())
                {
                  ms.WriteByte(0xe0);
                  if (string.IsNullOrEmpty(cardNumber))
                  {
                    var lenBuf = ByteArray.Ebcdic.GetBytes("00");
                    ms.Write(lenBuf, 0, lenBuf.Length);
                  }
                  else
                  {
                    var lenBuf = ByteArray.Ebcdic.GetBytes(cardNumber.Length.ToString("00"));
                    ms.Write(lenBuf, 0, lenBuf.Length);
                    var cardBuf = Encoding.ASCII.GetBytes(cardNumber);
                    ms.Write(cardBuf, 0, cardBuf.Length);
                  }
                  WriteAck(ms.ToArray());
                }
                return ResponseType.ConfirmationRequest;

              case 0x04:
                LastError = new ApplicationException("Missing field: Amount");
                break;

              case 0x0b:
                LastError = new ApplicationException("Missing field: Card sequence number");
                break;

              case 0x30:
                LastError = new ApplicationException("Missing field: Start date");
                break;

              case 0x86:
                LastError = new ApplicationException("Missing field: Verification code");
                break;

              case 0xaf:
                LastError = new ApplicationException("Missing field: Address data");
                break;

              case 0xb0:
                LastError = new ApplicationException("Missing field: Postcode data");
                break;

              default:
                LastError = new ApplicationException(string.Format("Missing field: 0x{0:X2}{1:X2}", response[3], response[4]));
                break;
            }
          }
          else
          {
            LastError = new ApplicationException(string.Format("Missing field: 0x{0:X2}{1:X2}", response[3], response[4]));
          }

          WriteNak();
          break;

        // Confirmation kinds not in the enum get a "command unknown" Nak.
        default:
          WriteNakCommandUnknown();
          break;
      }
      return ResponseType.ConfirmationRequest;
    }

    /// <summary>
    /// Sends the same settlement-type command as ReconcileTotals, but without the 0x8a field, and
    /// waits for its Final response without decoding it. Failures only set LastError. The print
    /// setting and the logon that depends on it are always put back in the finally block.
    /// </summary>
    private void SendOfflineTransaction()
    {
      var printOnPos = TerminalConfiguration.PrintReceiptsOnTerminal;
      try
      {
        if (printOnPos)
        {
          //set print on POS because a response to the eSigma flush command will print the transaction details on the terminal if not.
          TerminalConfiguration.PrintReceiptsOnTerminal = false;
          // Logging in again sends the new configuration byte with PrintOnPos set.
          Login();
        }

        using (MemoryStream ms = new MemoryStream())
        {
          using (BinaryWriter bw = new BinaryWriter(ms))
          {
            bw.Write(new byte[] { 0x08, 0x11 });                      // Fixed message type
            bw.Write(Bcd.GetBytes(0, 3));                        // Operator password (not used)
            Write(ms.ToArray());
          }
        }

        ReadTimeout = SocketAckTimeout;
        var response = Read();

        switch (ProcessResponse(response))
        {
          case ResponseType.Ack:
            while (true)
            {
              ReadTimeout = TerminalConfiguration.TransactionTimeout;
              response = Read();

              var responseType = ProcessResponse(response);
              switch (responseType)
              {
                case ResponseType.Error:
                  return;

                case ResponseType.Intermediate:
                case ResponseType.Final:
                  WriteAck();
                  if (responseType == ResponseType.Final)
                  {
                    return;
                  }
                  break;
              }
            }

          case ResponseType.Error:
            return;

          default:
            throw new IOException("Response sequence error. Expected Ack");
        }
      }
      catch (Exception ex)
      {
        LastError = ex;
      }
      finally
      {
        // Restores terminal printing and logs in again. This runs even when the flush fails, so
        // the terminal keeps its normal receipt mode.
        if (printOnPos)
        {
          TerminalConfiguration.PrintReceiptsOnTerminal = true;
          Login();
        }
      }
    }

    /// <summary>
    /// Sends a positive reply (0x80 0x00) followed by a payload, such as an authorisation code or a
    /// missing field value, under the short write timeout.
    /// </summary>
    private void WriteAck(byte[] data)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        ms.WriteByte(0x80);
        ms.WriteByte(0);
        ms.Write(data, 0, data.Length);
        WriteTimeout = SocketAckTimeout;
        Write(ms.ToArray());
      }
    }

    /// <summary>
    /// Sends a bare positive reply. It returns true so ProcessResponse can record in responseSent
    /// that a reply went out.
    /// </summary>
    private bool WriteAck()
    {
      WriteTimeout = SocketAckTimeout;
      Write(new byte[] { 0x80, 0 });
      return true;
    }

    /// <summary>
    /// Sends the "command unknown" negative reply (0x84 0x10) and returns true for the same
    /// responseSent bookkeeping.
    /// </summary>
    private bool WriteNakCommandUnknown()
    {
      WriteTimeout = SocketAckTimeout;
      Write(new byte[] { 0x84, 0x10 });
      return true;
    }

    /// <summary>
    /// Sends a general negative reply with reason 0, used for declined confirmations and for
    /// messages that failed to process.
    /// </summary>
    private void WriteNak()
    {
      WriteTimeout = SocketAckTimeout;
      Write(new byte[] { 0x84, 0 });
    }

    #endregion
  }
}
