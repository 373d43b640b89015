namespace IxlaVio
{
  using Subsembly.SmartCard;
  using FendaTra.CardModule.PIV;

  internal class SCAPI
  {
    private CardHandle m_cardHandle;
    private PivCardEdge m_pivCard;
    private bool m_pendingTransaction;

    public CardHandle cardHandle
    {
      get { return m_cardHandle; }
      set { m_cardHandle = value; }
    }
    public PivCardEdge pivCardEdge
    {
      get { return m_pivCard; }
      set { m_pivCard = value; }
    }

    public void DisconnectCard()
    {
      plsDebug.WriteLine("SCAPI.DisconnectCard() START");
      if (m_cardHandle != null)
      {
        // End any pending transaction before disconnecting; the handle is then nulled so
        // CardConnected returns false and repeat calls do nothing.
        EndTransaction();
        m_cardHandle.Disconnect();
        m_cardHandle = null;
      }
      plsDebug.WriteLine("SCAPI.DisconnectCard() END");
    }

    public void EndTransaction()
    {
      plsDebug.WriteLine("SCAPI.EndTransaction() START");
      if (m_cardHandle != null && m_pendingTransaction)
      {
        CardTransactionResult myTransactionResult = m_cardHandle.Slot.EndTransaction();
        if (myTransactionResult != CardTransactionResult.Success)
        {
          plsDebug.WriteLine("WARNING - ending transaction returned error.");
        }
      }
      // Cleared even with no handle or a failed slot end, so the flag never stays stuck.
      m_pendingTransaction = false;
      plsDebug.WriteLine("SCAPI.EndTransaction() END");
    }

    public bool BeginTransaction()
    {
      plsDebug.WriteLine("SCAPI.BeginTransaction() START");
      if (m_cardHandle != null)
      {
        CardTransactionResult myTransactionResult = m_cardHandle.Slot.BeginTransaction();
        if (myTransactionResult == CardTransactionResult.Success)
        {
          m_pendingTransaction = true;
        }
        else
        {
          plsDebug.WriteLine("WARNING - we can't begin transaction. ");
          // Clears the flag so this returns false; the slot end runs only if an earlier
          // transaction was still pending.
          EndTransaction();
        }
      }
      plsDebug.WriteLine("SCAPI.BeginTransaction() END");
      return m_pendingTransaction;
    }

    public bool IsPendingTransaction
    {
      get { return m_pendingTransaction; }
    }

    public bool CardConnected()
    {
      if (m_cardHandle == null)
      {
        return false;
      }
      else
      {
        return true;
      }
    }

  } // end class SCAPI
} // end namespace IxlaVio
