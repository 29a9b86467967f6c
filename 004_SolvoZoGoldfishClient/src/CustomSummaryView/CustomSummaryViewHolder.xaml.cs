using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary.Languages;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Goldfish.Client.CustomSummaryView {
    /// <summary>
    /// Interaction logic for CustomSummaryViewHolder.xaml
    /// </summary>
    public partial class CustomSummaryViewHolder : Window {
        //The wizard page that is getting shown
        public int loadPage;

        //List of wizard pages.
        private List<Page> pages;
        public CustomSummaryViewHolder.MeasurementWizardData measData;
        public CustomSummaryViewHolder.GroupWizardData groupData;
        public CustomSummaryViewHolder.Page1Data p1Data;
        public Main main;

        private int numberOfPages = 1;

        /// <summary>
        /// Holder for the custom summary view wizard. 
        /// </summary>
        public CustomSummaryViewHolder(Main m, Page1Data p1d)
        {
            this.main = m;
            this.InitializeComponent();


            //Setup icon that is showed at the top left of the window.
            this.Icon = BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));
        
		    //Setup window title
            this.Title = Goldfish.Languages.Language.CustomiseSummaryViews;

            //Setup Window closing event. (this triggers when the user presses the close button at the top right of the window.
            this.Closing += new System.ComponentModel.CancelEventHandler(this.CustomSummaryViewHolder_Closing);


            //Set the text value of the buttons, according to to the selected language.
            btnPrevious.Content = Squid.Languages.Language.Previous;
            btnNext.Content = Squid.Languages.Language.Next;
            btnCancel.Content = Squid.Languages.Language.Cancel;

            //Get start up data from page1.
            this.p1Data = p1d;

            //Save loaded pages in a list, so it's easier to reference for the previous and next buttons.
            pages = new List<Page>();

            if (p1Data.load){
                // Contains matches anywhere in the path, not only at the end.
                if(p1Data.fileName.Contains(".ntmsv")){
                    JsonSerializer serializer = new JsonSerializer();
                    measData = serializer.Deserialize<MeasurementWizardData>(new JsonTextReader(new StreamReader(p1Data.fileName)));

                    // Newtonsoft reuses the lists the MeasurementWizardData constructor already
                    // made and appends the file's entries after them. That leaves four empty
                    // entries in front. Dropping the first four moves the file's panels back to
                    // indices 0 to 3. The constructor always adds four, so this range always
                    // exists.
                    measData.panelTitle.RemoveRange(0, 4);
                    // Must remove the same count as panelTitle so titles and panel lists keep the
                    // same index.
                    measData.panelData.RemoveRange(0, 4);

                    p1Data.meas = true;
                    // A loaded file is saved straight away without showing any page. Closing then
                    // does not reopen page 1, because p1Data.load is set.
                    SaveMeasurementSVI();
                    this.Close();
                }else if (p1Data.fileName.Contains(".ntgsv")){
                    JsonSerializer serializer = new JsonSerializer();
                    p1Data.gsvi = serializer.Deserialize<GroupSummaryViewInfo>(new JsonTextReader(new StreamReader(p1Data.fileName)));

                    p1Data.meas = false;
                    // The loaded group data is converted first, because SaveGroupSVI reads from
                    // groupData.
                    ConvertGSVItoWizradFormat();
                    SaveGroupSVI();
                    this.Close();
                }else{
                    this.Close();
                }                
            }else if(p1Data.edit){
                if(p1Data.meas){
                    if (p1Data.svi == null) return;
                    ConvertSVItoWizradFormat();
                }else{
                    if (p1Data.gsvi == null) return;
                    ConvertGSVItoWizradFormat();
                }
            }else{
                if (p1Data.meas)
                    measData = new MeasurementWizardData();
                else
                    groupData = new GroupWizardData();
            }                
            

            if(p1Data.meas){
                // numberOfPages must equal the number of pages added, since NextPage and
                // fraPages_Navigated use it to find the last page. Measurement pages are general,
                // four list pages and the graph page, in that order.
                numberOfPages = 6;
                pages.Add(new CustomSummaryViewGeneral(this));
                pages.Add(new CustomSummaryViewLists(this));
                pages.Add(new CustomSummaryViewLists(this));
                pages.Add(new CustomSummaryViewLists(this));
                pages.Add(new CustomSummaryViewLists(this));
                pages.Add(new CustomSummaryViewGraph(this));
            }else{
                pages.Add(new CustomSummaryViewGeneral(this));
                pages.Add(new CustomSummaryViewLists(this));
                pages.Add(new CustomSummaryViewLists(this));
                // Group pages are general and two list pages.
                numberOfPages = 3;
            }

            //Add a onLoad event to the holder.
            this.Loaded += new RoutedEventHandler(CustomSummaryViewHolder_Loaded);

            //Add a onNavigation event to the frame. (The frame is used to browser between different wizard pages). 
            fraPages.Navigated += new NavigatedEventHandler(fraPages_Navigated);
        }
        /// <summary>
        /// When the window closes, the first wizard page is opened again, unless a file was loaded. 
        /// </summary>        
        private void CustomSummaryViewHolder_Closing(object sender, CancelEventArgs e)
        {
            // Runs on Cancel, Finish and the title bar close button alike.
            if (!p1Data.load)
            {
                // Page 1 reopens at this window's position so the wizard appears to stay in place.
                var wizardpage1 = new CustomSummaryViewWizardPage1(this.main);
                wizardpage1.Top = this.Top;
                wizardpage1.Left = this.Left;

                wizardpage1.Show();
            }
        }

        /// <summary>
        /// when the page is loaded, the default page (index = 0) is shown. 
        /// </summary>
        private void CustomSummaryViewHolder_Loaded(object sender, RoutedEventArgs e)
        {            
            loadPage = 0;
            // The wizard always starts at page 0, even when editing.
            fraPages.Navigate(pages[0]);
        }

        /// <summary>
        /// When previous button is clicked, the previous page must be loaded. 
        /// </summary>
        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            //Check if a page should be skipped
            if (loadPage == 5){
                // Going back from the graph page skips list pages for panels that come after an
                // empty one. Panel 0 empty: 5-3=2, then the decrement gives page 1. Panel 1 empty:
                // page 2. Panel 2 empty: page 3. Otherwise page 4.
                if (measData.panelData[0].Count == 0){//Lets say first panel is empty, thus the third, fourth and fifth page also has to be skipped.
                    loadPage = loadPage -3;
                }else if (measData.panelData[1].Count == 0){//The second panel is empty, so the fouth and fifth page ahas to be skipped
                    loadPage = loadPage - 2;
                }else if (measData.panelData[2].Count == 0){//the third panel is empty, so the fourch panel has to be skipped
                    loadPage = loadPage - 1;
                }
            }
            loadPage--;
            // loadPage must be set before Navigate, because fraPages_Navigated reads it to set the
            // button text and Previous state.
            fraPages.Navigate(pages[loadPage]);
        }

        /// <summary>
        /// If cancel button is clicked, the window has to be closed without saving
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// If the next button is clicked, the next page has to be shown. 
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            NextPage();            
        }

        /// <summary>
        /// Go to the next page in the ordered list of pages. 
        /// </summary>
        public void NextPage()
        {
            //Check if the next page is the last page. If that is the case, close the window. 
            if (loadPage >= numberOfPages-1){                
                // Finishing on the last page is the only path, besides a file load, that saves.
                // Closing afterwards reopens page 1.
                if (p1Data.meas)
                    SaveMeasurementSVI();
                else
                    SaveGroupSVI();

                this.Close();
            }else{
                if(p1Data.meas){
                    if (loadPage == 0){
                        //If page one is shown
                        if ((measData.name == "" || measData.name == null) || (measData.instrumentFamily.Count == 0)){
                            //Dont fo the next page.
                            return;
                        }
                    }
                    if (loadPage == 1){//if page 2 is shown
                        // With all four panels empty, 1+3 and the increment below land on page 5,
                        // the graph page.
                        if (measData.panelData[0].Count == 0 && measData.panelData[1].Count == 0 && measData.panelData[2].Count == 0 && measData.panelData[3].Count == 0){
                            //The remaining list pages are not needed, so go to the graph page
                            loadPage = loadPage + 3;
                        }
                    }else if (loadPage == 2){//if page 3 is shown
                        // 2+2 and the increment land on page 5, so the skip only ever jumps
                        // straight to the graph page.
                        if(measData.panelData[1].Count == 0 && measData.panelData[2].Count == 0 && measData.panelData[3].Count == 0){
                            loadPage = loadPage + 2;
                        }
                    }else if (loadPage == 3){
                        // 3+1 and the increment give page 5.
                        if(measData.panelData[2].Count == 0 && measData.panelData[3].Count == 0){
                            loadPage += 1;
                        }
                    }
                }else{//group
                    if (loadPage == 0){
                        //If page one is shown
                        if ((groupData.name == "" || groupData.name == null) || (groupData.instrumentFamily.Count == 0)){
                            //Dont fo the next page.
                            return;
                        }
                    }
                }
                loadPage++;
                fraPages.Navigate(pages[loadPage]);
            }
        
        }      

        /// <summary>
        /// OnNavigation, so when a new page is loaded. 
        /// </summary>
        private void fraPages_Navigated(object sender, NavigationEventArgs e)
        {
            //If the page is the last page, then the next button should say "Finish" and otherwise "Next"
            if (loadPage >= numberOfPages-1){
                btnNext.Content = Squid.Languages.Language.Finish;
            }else{
                btnNext.Content = Squid.Languages.Language.Next;
            }
         
            // Page 1 is reached only from page 0 or by going back from page 2. Either way the
            // general page is asked for its description at that point.
            if (loadPage == 1){
                ((CustomSummaryViewGeneral)pages[0]).Description();
            }

            //The previous buttons clickable property has to be updated if the current page is 0 or above.
            if (loadPage <= 0)
                btnPrevious.IsEnabled = false;
            else
                btnPrevious.IsEnabled = true;
        }

        /// <summary>
        /// Save the data as a measurement data json. 
        /// </summary>
        private void SaveMeasurementSVI()
        {
            //First, remove any old files with the same name.
            foreach (string instrument in new string[] {"Environmental", "NoiseNuisance", "DoseMeter", "NoiseAtWork"}){
                // Files for every family are deleted, not just the selected ones, so a family that
                // was deselected leaves no file behind. Example: name "Day" gives
                // summary/DayDoseMeter.measurement.json.
                if (File.Exists(GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                measData.name + instrument + ".measurement.json")){
                    File.Delete(GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                    measData.name + instrument + ".measurement.json");
                }
            }

            //Lets remove any summary view with this name. 
            if (p1Data.edit){
                // Read before the removal loops below, because removing entries shifts the
                // positions that p1Data.index refers to.
                string nameOfSVI = main.SummaryViews[p1Data.index].Name;
                foreach (string instrument in new string[] {"Environmental", "NoiseNuisance", "DoseMeter", "NoiseAtWork"}){
                    string oldFile = GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                    nameOfSVI + instrument + ".measurement.json";
                    if (File.Exists(oldFile))
                        File.Delete(oldFile);
                }
                // Entries below index 11 are never removed here. index-- after RemoveAt keeps the
                // next element from being skipped. One entry per instrument family shares the
                // name, so several can go.
                for (int index = 11; index < main.SummaryViews.Count; index++){
                    if (nameOfSVI == main.SummaryViews[index].Name){
                        main.SummaryViews.RemoveAt(index);
                        index--;
                    }
                }                
            }
            //Lets remove any summary view with this name. 
            for (int index = 11; index < main.SummaryViews.Count; index++){
                // Runs for new views too, so saving under an existing name replaces those entries
                // instead of duplicating them.
                if (main.SummaryViews[index].Name == measData.name){
                    main.SummaryViews.RemoveAt(index);
                    index--;
                }
            }

            //Create a summary view for every selected instrument family.
            foreach (string instrument in measData.instrumentFamily){
                //Create instand of SVI
	            SummaryViewInfo ssvr = new SummaryViewInfo();
                
                //Set name and instrument values
                ssvr.Description = measData.description;
                ssvr.Name = measData.name;

                ssvr.Panel1 = new SummaryViewInfo.Panel();
                ssvr.Panel2 = new SummaryViewInfo.Panel();
                ssvr.Panel3 = new SummaryViewInfo.Panel();
                ssvr.Panel4 = new SummaryViewInfo.Panel();

                //Set summary data:
                ssvr.Panel1.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();
                ssvr.Panel2.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();
                ssvr.Panel3.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();
                ssvr.Panel4.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();
                for (int i = 0; i < measData.panelData.Count; i++){
                    for (int j = 0; j < measData.panelData[i].Count; j++){
                        SummaryViewInfo.Panel.OptionalDataType op = new SummaryViewInfo.Panel.OptionalDataType();
                        op.Primary = measData.panelData[i][j];
                        // Panel lists past index 3 fall through the switch and are dropped. A
                        // title is only set when the panel has at least one entry, so empty panels
                        // keep a null Title.
                        switch (i){
                            case 0:
                                ssvr.Panel1.DataTypes.Add(op);
                                ssvr.Panel1.Title = measData.panelTitle[i];
                                break;
                            case 1:
                                ssvr.Panel2.DataTypes.Add(op);
                                ssvr.Panel2.Title = measData.panelTitle[i];
                                break;
                            case 2:
                                ssvr.Panel3.DataTypes.Add(op);
                                ssvr.Panel3.Title = measData.panelTitle[i];
                                break;
                            case 3:
                                ssvr.Panel4.DataTypes.Add(op);
                                ssvr.Panel4.Title = measData.panelTitle[i];
                                break;

                        }
                    }
                }

                //Set the order.
                ssvr.Order = measData.order;
                //Set checkbox values

                ssvr.ShowAudio = measData.audio;
                ssvr.ShowOctave = measData.octave;
                ssvr.ShowThirdOctave = measData.thirdOctave;

                //For which instruments should this svi be shown?
                ssvr.InstrumentFamily = instrument;

                //Extended define the graph.

                ssvr.TimeHistoryTypes = new List<SummaryViewInfo.TimeHistoryDisplay>();

                for(int i = 0; i < measData.graphValues.Count; i++){
                    SummaryViewInfo.TimeHistoryDisplay gt = new SummaryViewInfo.TimeHistoryDisplay();
                    gt.DataType = measData.graphValues[i].Item1;
                    // Case-sensitive check for 'L'. "Line" from ConvertSVItoWizradFormat maps back
                    // to Line, and "Dot" maps to Point.
                    if (measData.graphValues[i].Item2.Contains('L')) 
                        gt.DisplayType = SummaryViewInfo.TimeHistoryDisplay.DisplayTypeEnum.Line;
                    else 
                        gt.DisplayType = SummaryViewInfo.TimeHistoryDisplay.DisplayTypeEnum.Point;

                    ssvr.TimeHistoryTypes.Add(gt);
                }

                //Save the SVI as a json file, at a specific position. 

                try {
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(ssvr); //Serialize to json
                    //Remove if name and instrument file already exits
                    if (File.Exists(GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                    ssvr.Name + ssvr.InstrumentFamily + ".measurement.json")){
                        File.Delete(GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                    ssvr.Name + ssvr.InstrumentFamily + ".measurement.json");
                    }
                                        
                    //Save file to the harddrive.
                    File.WriteAllText(GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                        ssvr.Name + ssvr.InstrumentFamily + ".measurement.json", json);

                    // The file keeps the unshifted order; only the in-memory copy added to main
                    // gets the extra 100.
                    ssvr.Order = ssvr.Order + 100;
                    main.SummaryViews.Add(ssvr);
                }
                catch (Exception ex){
                    // A failure for one family is logged and that family is not added to main. The
                    // loop continues with the remaining families.
                    SolvoZo.SMS.Error.Logger.Exception(ex, "Create summary view json");
                }
            }        
        }
       
        /// <summary>
        /// Save the data as a group .json file.
        /// </summary>
        private void SaveGroupSVI()
        {
            //Create instand of the correct GSVI
            GroupSummaryViewInfo gsvi = new GroupSummaryViewInfo();
                
            //Set submitted values
            gsvi.Description = groupData.description;
            gsvi.Name = groupData.name;
            gsvi.Order = groupData.order;
            gsvi.InstrumentFamily = new List<string>();
            foreach (string str in groupData.instrumentFamily)
                gsvi.InstrumentFamily.Add(str);

            gsvi.Table = new List<SummaryViewInfo.Panel.OptionalDataType>();
            foreach (string str in groupData.table){
                SummaryViewInfo.Panel.OptionalDataType od = new SummaryViewInfo.Panel.OptionalDataType();
                od.Primary = str;
                gsvi.Table.Add(od);
            }

            gsvi.Graph = new List<SummaryViewInfo.Panel.OptionalDataType>();
            foreach(string str in groupData.graph){
                gsvi.Graph.Add(new SummaryViewInfo.Panel.OptionalDataType{Primary = str});
            }
           
            //Save the SVI as a json file, at a specific position. 
            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(gsvi); //Serialize to jsonn
                //Remove the file under the old name, so a renamed view does not come back.
                if (p1Data.edit && p1Data.index >= 4){
                    string oldFile = GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                    p1Data.gsvi.Name + p1Data.gsvi.InstrumentFamily + ".group.json";
                    if (File.Exists(oldFile))
                        File.Delete(oldFile);
                }
                //Remove file and reaplce - if it alredy exist
                if (File.Exists(GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                gsvi.Name + gsvi.InstrumentFamily + ".group.json")){
                    File.Delete(GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                    gsvi.Name + gsvi.InstrumentFamily + ".group.json");
                }
                    
                //Save file to the harddrive.
                File.WriteAllText(GoldfishCore.MAIN_PATH + "summary" + Path.DirectorySeparatorChar + 
                                gsvi.Name + gsvi.InstrumentFamily + ".group.json", json);

                // Same +100 shift as for measurement views, applied after the file is written.
                gsvi.Order = gsvi.Order + 100;
                if (p1Data.edit){                    
                    if(p1Data.index >= 4) //Editiing default summary views is not allowed.
                        main.GroupSummaryViews[p1Data.index] = gsvi; //Replace it
                    else
                        main.GroupSummaryViews.Add(gsvi);//Add a new
                }else{
                    main.GroupSummaryViews.Add(gsvi);
                }
                
            }
            catch (Exception ex){
                SolvoZo.SMS.Error.Logger.Exception(ex, "Create summary view json");
            }
        }

        #region Helper functions
        /// <summary>
        /// Used in page 1 to toggle the next button.
        /// </summary>
        public void ActivateNext(bool a)
        {
            if (a == true)
                btnNext.IsEnabled = true;
            else
                btnNext.IsEnabled = false;
        }

        /// <summary>
        ///The edit mode requires the data to be in the format as described by the wizard. The SVI
        ///has to the converted. This method takes the SVI and save it to the appropriate values 
        ///in the wizardsummarydata.  
        /// </summary>
        private void ConvertSVItoWizradFormat()
        {
            measData = new MeasurementWizardData();
            SummaryViewInfo data = this.p1Data.svi; //Load the summary
                                        
            measData.description = data.Description;
            measData.name = data.Name;
            measData.panelData = new List<List<string>>();
            measData.panelData.Add(new List<string>());
            measData.panelData.Add(new List<string>());
            measData.panelData.Add(new List<string>());
            measData.panelData.Add(new List<string>());
            measData.panelTitle = new List<string>();
                
            // A missing panel is replaced on p1Data.svi itself, so the shared object is changed
            // too.
            if (data.Panel1 == null){ data.Panel1 = new SummaryViewInfo.Panel(); data.Panel1.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();}
            for (int i = 0; i < data.Panel1.DataTypes.Count; i++) measData.panelData[0].Add(data.Panel1.DataTypes[i].Primary);
            // A title is added for each of the four panels, so panelTitle lines up with panelData
            // by index.
            measData.panelTitle.Add(data.Panel1.Title);
                
            if (data.Panel2 == null){ data.Panel2 = new SummaryViewInfo.Panel(); data.Panel2.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();}
            for (int i = 0; i < data.Panel2.DataTypes.Count; i++) measData.panelData[1].Add(data.Panel2.DataTypes[i].Primary);
            measData.panelTitle.Add(data.Panel2.Title);
                
            if (data.Panel3 == null){ data.Panel3 = new SummaryViewInfo.Panel(); data.Panel3.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();}
            for (int i = 0; i < data.Panel3.DataTypes.Count; i++) measData.panelData[2].Add(data.Panel3.DataTypes[i].Primary);
            measData.panelTitle.Add(data.Panel3.Title);
                
            if (data.Panel4 == null){ data.Panel4 = new SummaryViewInfo.Panel(); data.Panel4.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();}
            for (int i = 0; i < data.Panel4.DataTypes.Count; i++) measData.panelData[3].Add(data.Panel4.DataTypes[i].Primary);
            measData.panelTitle.Add(data.Panel4.Title);
                
            measData.order = data.Order;
            measData.audio = data.ShowAudio;
            measData.octave = data.ShowOctave;
            measData.thirdOctave = data.ShowThirdOctave;

            //Get all SVIS and add if the same name
            foreach (SummaryViewInfo sviObj in main.SummaryViews){
                if (sviObj.Name == data.Name)
                    measData.instrumentFamily.Add(sviObj.InstrumentFamily);
            }
                
            measData.graphValues = new List<GraphType>();
            // TimeHistoryTypes has no null check and must be set on the view being edited.
            for (int i = 0; i < data.TimeHistoryTypes.Count; i++){
                if (data.TimeHistoryTypes[i].DisplayType == SummaryViewInfo.TimeHistoryDisplay.DisplayTypeEnum.Line)
                    measData.graphValues.Add(new GraphType(data.TimeHistoryTypes[i].DataType, "Line"));
                else
                    measData.graphValues.Add(new GraphType(data.TimeHistoryTypes[i].DataType, "Dot"));
            }               
        }
        /// <summary>
        /// The edit mode needs to convert the GSVI to the appropriate values for the wizard to show.
        /// This method does this. This method changes the gsvi to the wizardGroupData value. 
        /// </summary>
        private void ConvertGSVItoWizradFormat()
        {
		   //Define wizardGroupSummaryViewInfo variable
            groupData = new GroupWizardData();

            //Load GroupSummaryViewInfo
            GroupSummaryViewInfo data = p1Data.gsvi;
            //Set gereral 
            groupData.description = data.Description;
            groupData.name = data.Name;
            groupData.order = data.Order;
            // The lists are copied, so changes made in the wizard do not touch p1Data.gsvi until
            // the data is saved.
            groupData.instrumentFamily = new List<string>();
            foreach (string str in data.InstrumentFamily)
                groupData.instrumentFamily.Add(str);

            //Set table
            groupData.table = new List<string>();
            foreach (SummaryViewInfo.Panel.OptionalDataType odt in data.Table){
                groupData.table.Add(odt.Primary);
            }

            //Set plot
            groupData.graph = new List<string>();
            foreach(SummaryViewInfo.Panel.OptionalDataType odt in data.Graph){
                groupData.graph.Add(odt.Primary);
            }
        
        }
        #endregion

        
        public class Page1Data
        {
            /// <summary>
            /// When set, it is checked before edit, so a load ignores edit.
            /// </summary>
            public bool load;
            public bool edit;
            public bool meas;
            public string fileName;
            public SummaryViewInfo svi;
            public GroupSummaryViewInfo gsvi;
            /// <summary>
            /// Index into main.SummaryViews when meas is set, otherwise into
            /// main.GroupSummaryViews.
            /// </summary>
            public int index;
        }

        public class MeasurementWizardData
        {
            public MeasurementWizardData()
            {
                panelData = new List<List<string>>();
                panelTitle = new List<string>();
                // Always four panels and four empty titles, so the pages can index panels 0 to 3
                // directly.
                for (int i = 0; i < 4; i++){
                    panelData.Add(new List<string>());
                    panelTitle.Add("");
                }
                graphValues = new List<GraphType>();
                instrumentFamily = new List<string>();
            }

            public bool audio;
            public bool octave;
            public bool thirdOctave;
            public List<string> panelTitle;
            public List<List<string>> panelData;
            public List<GraphType> graphValues;
            public List<string> instrumentFamily;
            public string name;
            public string description;
            public int order;
        }


        public class GroupWizardData
        {
            public GroupWizardData()
            {
                // The lists start non-null, so the page 0 check and SaveGroupSVI can use Count and
                // foreach on a new group.
                this.instrumentFamily = new List<string>();
                this.table = new List<string>();
                this.graph = new List<string>();
            }

            public string name;
            public string description;
            public List<string> instrumentFamily;
            public List<string> table;
            public List<string> graph;
            public int order;
        }
    }
}
