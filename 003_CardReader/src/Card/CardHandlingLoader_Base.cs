/*
 * Abstract base class that joins a card reader device to a card data-access object. Subclasses
 * supply the reader, the database and the booking logic. InitHelper creates the reader and then
 * the database. StartCardAccepting hands GetPolledCard to the reader. Each card the reader reports
 * is looked up in the database, merged into a loader card by the subclass, and passed to whichever
 * callback was registered. The last card read and its database record set are kept in fields, so
 * later transactions can use them.
 */
using System.Threading;
using System.Collections.Generic;
using System.Timers;
using CardReader.Device;
using CardReader.DataBase;
using CardReader.Extenstions;
using CardReader.Card;
using CardReader.Communication;
using CardReader.Logging;
using CardReader.Application;
using CardReader.Action;
using CardReader.Interfaces.Net;

namespace CardReader.Card
{
  public  abstract class CardHandlingLoader_Base
    {

      protected CardReader.Interfaces.Net.ElroRo_Net _CardReader;
      protected CardDaoBase _CardDao;

      protected NewDravotorCard _callbackNewCard;
      protected NewDravotorInfoCard _callbackNewCardInfo;
      protected OpenTransaction _OpenTransaction;

      protected CardReaderCardInformation _ActualCardInfo;
      protected CardReaderCardInformation _PayoutCardInfo;

      /// <summary>
      /// Set by subclasses. The code in this class only reads it.
      /// </summary>
      protected bool EnableNewInfo = true;

      public delegate void WritingProgress(bool Started);
      /// <summary>
      /// Static, so every loader instance shares one set of subscribers. CallEvent raises it around
      /// each balance write.
      /// </summary>
      public static WritingProgress WrintingEvent;

      public uint ConnectionStatus = 0;
      /// <summary>
      /// When set, the next polled card skips its callback once, and the flag is then cleared.
      /// </summary>
      protected bool NoCallBackNewCard = false;

      public static int TransactionHistoryCount = 0;
      protected DBRecordSet lastResultSet;
      protected abstract DravotorLoaderCard GetCombinedCard(CardReaderCardInformation Cardinformation,DBRecordSet ResultSet);

      protected DelegatevoidInt _delegateCardActionReady;

      protected bool _NegativSaldoAvalaible = false;

      public int TransactionStatus { get; set; }

      public CardReader.Device.DeviceStatus HelperStatus { get; set; }

      /// <summary>
      /// Polling läuft.
      /// </summary>
      protected volatile bool PollingStarted = false;

      public DBRecordSet LastCardResult
      {
          get
          {
              return lastResultSet;
          }
      }
      /// <summary>
      /// The values are powers of two, so several of them can be combined bitwise in
      /// TransactionStatus. For example, 0x1 | 0x4 = 5 means a card write error followed by a
      /// balance rewrite.
      /// </summary>
      public enum eTransactionStatus
      {
          CardWriteError = 0x1,
          DBError = 0x2,
          ReWriteSaldo = 0x4,
          ReWriteFailed = 0x8
      }
      protected abstract void InitDataBase();
      protected abstract void InitReader();
      public abstract void StartPayoutSecurity();
      public abstract void StopPayoutSecurity(bool Success);
      protected abstract bool MakeRealTransaktion(DravotorLoaderTransaction transactiontoBook);
      public abstract int BookOpenTransaction(DravotorLoaderCard Card);
      protected abstract List<CardTransactions> GetTransactionHistory(string CardID);
      public abstract List<CardTransactions> GetOtras(string CardID);
      public abstract List<CardTransactions> GetOtras();
      public abstract string[] GetTransactionNotes();
      public abstract bool BookInventory(DravotorLoaderTransaction transactiontoBook);

      public bool NegativSaldoAvalaible
      {
          get
          {
              return _NegativSaldoAvalaible;
          }
      }

      public CardReader.Device.CardReaderCardInformation ActualCardInfo
      {
          get
          {
              return _ActualCardInfo;
          }
          set
          {
              _ActualCardInfo = value;
          }
      }

      protected CardReader.Device.CardReaderCardInformation PayoutCardInfo
      {
          get
          {
              return _PayoutCardInfo;
          }
          set
          {
              _PayoutCardInfo = value;
          }
      }
      
      public CardHandlingLoader_Base()
      {

      }

      /// <summary>
      /// The order matters: a subclass may need the reader to exist before it sets up the database.
      /// </summary>
      public virtual void InitHelper()
      {
          InitReader();
          InitDataBase();
      }

      public void BlockUndBlockCard(SperrFlags flag)
      {
          _CardReader.BlockUndBlockCard(flag);
      }
      public void BlockUndBlockCard(SperrFlags flag, CardReaderCardInformation cardInformation)
      {
          _CardReader.BlockUndBlockCard(flag, cardInformation);
      }

      public void SetDeviceStatusDelegate(DelegateVoidDeviceStatus delega)
      {
          if (_CardReader != null)
          {
              _CardReader.SetDeviceStatusDelegate(delega);
          }
      }


      /// <summary>
      /// The stored card info is left as it is when the reader reports an empty slot. It therefore
      /// keeps the last card that was actually present.
      /// </summary>
      public void SaveActualCardForTransaction()
      {
          if(_CardReader.ActualInfo.CardReaderCardStatus != CardReaderCardStatus.READEREMPTY)
              _ActualCardInfo = _CardReader.ActualInfo;
      }

      protected void CallEvent(bool status)
      {
          // Each notification runs on its own thread, so the reader call never waits for the
          // subscribers.
          if (WrintingEvent != null)
          {
              Thread th = new Thread(() => WrintingEvent(status));
              th.Start();
          }
      }

      /// <summary>
      /// Subscribers receive true before the reader writes the balance and false after it. The
      /// reader's return code is passed through unchanged.
      /// </summary>
      protected int CardReaderSetBalance(decimal BalanceToSet,string UID="")
      {
          CallEvent(true);
          int ret = _CardReader.SetBalance(BalanceToSet, UID);
          CallEvent(false);
          return ret;
      }

      /// <summary>
      /// Reports an error when no reader exists.
      /// </summary>
      public bool ErrorOnBinary
      {
          get
          {
              if (_CardReader != null)
                return _CardReader.DeviceInformationCollection.ErrorOnBinary;
              else
                return true;
          }
      }

      public string ReaderActivationStatus
      {
          get
          {
              if (_CardReader != null)
              {
                  return _CardReader.DeviceInformationCollection.Activation;
              }
              else
              {
                  return "not set";
              }
          }
      }

      public ElroRoDeviceInformation CardReaderInfos
      {
          get
          {
              return _CardReader.DeviceInformationCollection;
          }
      }
      
      public void Dispose()
      {
          _CardReader.Dispose();
      }
      

     /// <summary>
     /// Reads synchronously from the reader, stores the result as the current card, and then
     /// resolves it like a polled card.
     /// </summary>
     public DravotorLoaderCard ReadCard()
     {
         _ActualCardInfo = _CardReader.GetCard();
        return GetCard(_ActualCardInfo);
     }

     
      public virtual void StartCardAccepting(NewDravotorCard newCardCallback)
      {
          if (_CardReader != null)
          {
              PollingStarted = true;
              _callbackNewCard = newCardCallback;
             

              // The reader calls GetPolledCard for each card it detects. The callback stored just
              // above is what GetPolledCard forwards to.
              _CardReader.StartCardAccepting(GetPolledCard);

          }
      }

      public virtual void StartCardAccepting(NewDravotorInfoCard newCardCallback)
      {
          if (_CardReader != null)
          {
              PollingStarted = true;
              _callbackNewCardInfo = newCardCallback;
              
              _CardReader.StartCardAccepting(GetPolledCard);
          }
      }

      /// <summary>
      /// Builds the loader card for reader data. When the card ID is empty, it returns an
      /// InvalidCard that carries only the UID and ActionBooked, without touching the database.
      /// </summary>
      protected DravotorLoaderCard GetCard(CardReaderCardInformation Cardinformation)
      {
          DravotorLoaderCard LoaderCard = new DravotorLoaderCard() { ActionBooked = (int)Cardinformation.ActionBooked };

          if (Cardinformation.CardId == string.Empty)
          {
              LoaderCard.CardUID = Cardinformation.UID;
              LoaderCard.CardStatus = DravotorLoaderCard.eCardStatus.InvalidCard;
              LoaderCard.ValidText = "empty Card";
              return LoaderCard;
          }

          SaveActualCardForTransaction();
          // HelperStatus is updated only when the reader reports a status other than NONE, so it
          // keeps the last real status.
          if (_CardReader.DeviceStatus != CardReader.Device.DeviceStatus.NONE)
          {
              HelperStatus = _CardReader.DeviceStatus;
          }
         

          if (Cardinformation.CardId == string.Empty && Cardinformation.UID == string.Empty)
          {
              LoaderCard.CardStatus = DravotorLoaderCard.eCardStatus.Empty;
              LoaderCard.ValidText = "no Card";
              return LoaderCard;
          }

          DBRecordSet ResultSet;

          switch(Cardinformation.StructType)
          { 
            // For these three card types the DAO also receives the balance read from the card.
            // Other types are looked up by ID alone.
            case CardInformationType.LEGICCOMMON:
            case CardInformationType.OPENPAYMENT:
            case CardInformationType.LEGICASM:

                      ResultSet = _CardDao.GetCard(Cardinformation.CardId, Cardinformation.Balance);
                      break;
           default:
                      ResultSet = _CardDao.GetCard(Cardinformation.CardId);
                      break;

                     
          }

          // When no record is found, the result is a default card with only ActionBooked set, and
          // LastCardResult becomes null. Otherwise a clone of the record set is stored before the
          // subclass merges it with the reader data.
          if (ResultSet != null)
          {
              lastResultSet = (DBRecordSet)ResultSet.Clone();
              LoaderCard = GetCombinedCard(Cardinformation, ResultSet);
          }
          else
          {
              lastResultSet = null;
          }

          return LoaderCard;
      }

      /// <summary>
      /// Passes the fields of a new card record to the DAO. The reader balance is divided by 100
      /// before it is formatted for the database. The debit limit is taken from the configured
      /// maximum loading amount.
      /// </summary>
      protected virtual bool InsertCard(CardReaderCardInformation Cardinformation, DBRecordSet ResultSet)
      {
          Dictionary<string, string> insertvalues = new Dictionary<string, string>();

          insertvalues.Add("Balance", (Cardinformation.Balance / 100).ToString().NumberToDB());
          insertvalues.Add("UserID", Cardinformation.CardId);
          insertvalues.Add("UID", Cardinformation.UID);
          insertvalues.Add("DebitLimit", Application_Values_CardReader.ReaderSetting.CardSettings.MaxLoadingAmount.ToString().NumberToDB());
          insertvalues.Add("ProgressCounter", Cardinformation.ProgressCounter.ToString());
          return _CardDao.InsertCard(ResultSet, insertvalues);
      }

      protected void GetPolledCard(CardReaderCardInformation Cardinformation)
      {
          DravotorLoaderCard LoaderCard = GetCard(Cardinformation);
         
 
          // Only one callback fires per card. A card-only callback takes precedence over the info
          // callback, because the two Start methods do not clear each other.
          if (_callbackNewCard != null)
          {
              if (!NoCallBackNewCard)
              {
                  _callbackNewCard(LoaderCard);
              }
              else
                  NoCallBackNewCard = false;
          }
          else if(_callbackNewCardInfo != null)
          {
              if (!NoCallBackNewCard)
              {
                 
                  // Besides the loader card, the info callback receives the raw reader data and
                  // the record set that GetCard stored.
                  _callbackNewCardInfo(LoaderCard,Cardinformation, lastResultSet);
              }
              else
                  NoCallBackNewCard = false;
                 
          }
          
          
      }
      /// <summary>
      /// Runs GetCard only for its side effects: it updates the current card, HelperStatus and
      /// LastCardResult.
      /// </summary>
      protected void GetReadedCard(CardReaderCardInformation Cardinformation)
      {
         DravotorLoaderCard LoaderCard = GetCard(Cardinformation);

      }

      public virtual void StopCardAccepting()
      {
          if (_CardReader != null)
          {
              // The flag is cleared before the reader is told to stop.
              PollingStarted = false;
              _CardReader.StopCardAccepting();
          }
      }

      public bool MakeTransaktion(DravotorLoaderTransaction transactiontoBook)
      {
          bool startPolling = PollingStarted;
          bool ret = false;
          // Clears the status flags before each booking. After the call, TransactionStatus holds
          // only the eTransactionStatus flags the subclass set during this booking.
          TransactionStatus = 0;

          ret = MakeRealTransaktion(transactiontoBook);
          return ret;
      }

      /// <summary>
      /// The delegate is stored before the reader starts the action, because the reader reports the
      /// result through CallBackCardReaderAction.
      /// </summary>
      public void DoActionCard(DelegatevoidInt ActionReady)
      {
          _delegateCardActionReady = ActionReady;
          _CardReader.DoActionCard(CallBackCardReaderAction);
      }

      /// <summary>
      /// The error code from the reader is forwarded unchanged. It is dropped when no delegate was
      /// stored.
      /// </summary>
      protected virtual void CallBackCardReaderAction(int errorCode)
      {
          if(_delegateCardActionReady!=null)
          _delegateCardActionReady(errorCode);
      }

      public bool SetGuestCardSpecificValues(bool shouldCardBeActive)
      {
          return _CardReader.SetGuestCardSpecificValues(shouldCardBeActive);
      }
    }
}
