namespace PPE.Utils
{
    /// <summary>
    /// What every BL operation returns. A new Transaction reads as a failure (Error) until the
    /// operation sets another State.
    /// </summary>
    public class Transaction
    {
        public TransactionState State { get; set; }
        public object Result { get; set; }
        public string Message { get; set; }
        public long RecordsTotal { get; set; }
    }

    public enum TransactionState
    {
        Error = 0,
        Ok,
        Accepted, Adviced, Alert, Commit, Commited, CommittedSuccess, Completed, Consulta, Correct, Created,
        Denied, EJECUCION_OK, Failed, Faulted, Information, Ko, MESSAGE, Memory, NoChange, NoRecords, NoValida,
        NotFound, Rollback, Satisfactorio, Saved, State, Succeeded, Success, Successful, Unsuccessful, Warning
    }
}
