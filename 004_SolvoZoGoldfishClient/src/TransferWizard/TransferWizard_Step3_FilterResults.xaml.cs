/*
 * Declares a WCF service contract whose operations manage which computers are allowed access and
 * which are attempting to connect. Other operations look up measurement summaries by person,
 * project, place or date range, and download a remote transfer. The file also declares the
 * DatabaseType enum.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GUI;
using SolvoZo.Goldfish.Data;
using SolvoZo.SMS.Error;
using System;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.TransferWizard
{
    /// <summary>
    /// ServiceContract exposes this interface to WCF, and only methods marked OperationContract
    /// become callable service operations.
    /// </summary>
    [ServiceContract]
    public interface IService1
    {
        [OperationContract]
        void generateId(String name);
        [OperationContract]
        bool checkToSeeIfAlowedAccess(string computerName);
        [OperationContract]
        void addComputerToAllowedListIfNotAlreadyInThere(string computerName);

        [OperationContract]
        void addAttempingToConnect(string computerName);
        [OperationContract]
        void removeAttempingToConnect(string computerName);
        [OperationContract]
        string getAttempingToConnect();

        [OperationContract]
        Boolean checkToSeeIfStillWaitingOnResopnce(string computerName);

        [OperationContract]
        FakeMeasurement[] ListBoxMeasurementDetailsPerson(String value);

        [OperationContract]
        FakeMeasurement[] ListBoxMeasurementDetailsProject(String value);

        [OperationContract]
        FakeMeasurement[] ListBoxMeasurementDetailsPlace(String value);

        [OperationContract]
        FakeMeasurement[] ListBoxMeasurementDetailsDates(DateTime date1, DateTime date2);

        [OperationContract]
        RemoteTransfer DownloadFile(intAsContract i);
    }
    public enum DatabaseType { Main, Other, MTP, Wcf}
}
