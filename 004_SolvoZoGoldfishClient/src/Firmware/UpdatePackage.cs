using System.Xml.Serialization;

namespace SolvoZo.Goldfish.Client.Firmware
{
    // The firmware pack's update.xml (and approval.xml) as the firmware windows read them with
    // XmlSerializer: the pack's info and the stages that UpdateFirmware and UpdateFirmwareIbis run in
    // order. Element and attribute names are the ones those windows use.

    [XmlRoot("update")]
    public class update
    {
        public updateInfo info;

        public updateStages stages;
    }

    public class updateInfo
    {
        public string Version;

        [XmlElement("InstrumentType")]
        public string[] InstrumentType;

        [XmlElement("BoardRevision")]
        public string[] BoardRevision;

        [XmlElement("Approval")]
        public string[] Approval;

        [XmlElement("MinVersion")]
        public updateInfoMinVersion[] MinVersion;

        public string MaxVersion;

        public string ReleaseNotes;
    }

    /// <summary>The lowest version of one part (target A: application, S: SHARC, B: backup).</summary>
    public class updateInfoMinVersion
    {
        [XmlAttribute]
        public string target;

        [XmlText]
        public string Value;
    }

    /// <summary>The stages in file order: Items[i] is the stage, ItemsElementName[i] its kind.</summary>
    public class updateStages
    {
        [XmlElement("transfer", typeof(updateStagesCommand))]
        [XmlElement("Command", typeof(updateStagesCommand))]
        [XmlElement("runcheck", typeof(updateStagesRun))]
        [XmlElement("Run", typeof(updateStagesRun))]
        [XmlElement("upload", typeof(updateStagesUpload))]
        [XmlElement("Upload", typeof(updateStagesUpload))]
        [XmlElement("wait", typeof(updateStagesWait))]
        [XmlElement("Wait", typeof(updateStagesWait))]
        [XmlElement("ClearMemory", typeof(updateStagesEmpty))]
        [XmlElement("restart", typeof(updateStagesEmpty))]
        [XmlElement("Reboot", typeof(updateStagesEmpty))]
        [XmlElement("format", typeof(updateStagesEmpty))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;

        [XmlElement("ItemsElementName")]
        [XmlIgnore]
        public ItemsChoiceType[] ItemsElementName;
    }

    public enum ItemsChoiceType
    {
        transfer,
        Command,
        runcheck,
        Run,
        upload,
        Upload,
        wait,
        Wait,
        ClearMemory,
        restart,
        Reboot,
        format,
    }

    /// <summary>A command sent to the instrument (Value) and the response it must give.</summary>
    public class updateStagesCommand
    {
        [XmlAttribute]
        public string label;

        [XmlAttribute]
        public string message;

        [XmlAttribute]
        public string response;

        [XmlText]
        public string Value;
    }

    /// <summary>A program of the pack (Value) run with its arguments.</summary>
    public class updateStagesRun
    {
        [XmlAttribute]
        public string label;

        [XmlAttribute]
        public string message;

        [XmlAttribute]
        public string arguments;

        [XmlText]
        public string Value;
    }

    /// <summary>A file of the pack (Value) uploaded to one part of the instrument.</summary>
    public class updateStagesUpload
    {
        [XmlAttribute]
        public string target;

        [XmlText]
        public string Value;
    }

    /// <summary>A pause, in seconds as the windows count it.</summary>
    public class updateStagesWait
    {
        [XmlAttribute]
        public int delay;
    }

    /// <summary>A stage with nothing more to say than its kind.</summary>
    public class updateStagesEmpty
    {
    }
}
