/*
 * Declares the WCF service contract this client calls remotely, covering host names, a list of
 * allowed computers, a list of computers waiting to connect, measurement queries returned as
 * DataTable and a file download.
 */
using System;
using System.ServiceModel;
using System.Data;


namespace SolvoZo.Goldfish.Client.Transferring
{
    /// <summary>
    /// Only methods marked with OperationContract become service operations, so a method added here
    /// without that attribute cannot be called through the service.
    /// </summary>
    [ServiceContract]
    public interface IService1
    {

        [OperationContract]
        void test();


        [OperationContract]
        void generateId(string name);
        [OperationContract]
        String GetHostName();
        [OperationContract]
        String getHostName(int id);

        [OperationContract]
        void setHostName(String hn);

        [OperationContract]
        string GetBase();
        [OperationContract]
        bool checkToSeeIfAlowedAccess(string computerName);
        [OperationContract]
        void addComputerToAllowedListIfNotAlreadyInThere(string computerName);

        [OperationContract]
        void addAttempingToConnect(String computerName);

        [OperationContract]
        void removeAttempingToConnect(String computerName);

        [OperationContract]
        String getAttempingToConnect();

        [OperationContract]
        Boolean checkToSeeIfStillWaitingOnResopnce(String computerName);

        [OperationContract]
        DataTable ListBoxMeasurementDetailsOther(string table, String value);
        [OperationContract]
        DataTable ListBoxMeasurementDetailsDates(DateTime date1, DateTime date2);



        /// <summary>
        /// The measurement id is passed wrapped in intAsContract, not as a plain int.
        /// </summary>
        [OperationContract]
        RemoteTransfer DownloadFile(intAsContract measId);
    }




}
