using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SolvoZo.Betta.Extra
{
    /// <summary>
    /// The list of common tasks on the start page. Every window that opens reports itself with
    /// AddUpdateTask, and the most used ones are offered as links (TopList); special tasks
    /// (warnings and notices) always come first until they are removed. The use counts are kept
    /// between runs in "tasks.xml" in the given folder.
    /// </summary>
    public class CommonTasks
    {
        /// <summary>How many links the start page shows.</summary>
        public const int TOP_COUNT = 8;

        private const string FILE_NAME = "tasks.xml";

        /// <summary>
        /// One task: Name is the window type or task id that the start page acts on, Extra is
        /// handed to the window, Text and Description are shown, Icon names the image.
        /// </summary>
        public class Task
        {
            public string Name { get; set; }
            public string Extra { get; set; }
            public string Text { get; set; }
            public string Description { get; set; }
            public string Icon { get; set; }
            public int Count { get; set; }
            public int Order { get; set; }
            public bool Special { get; set; }
        }

        private static CommonTasks current;

        private readonly string fileName;
        private readonly List<Task> tasks = new List<Task>();

        /// <summary>The tasks shown on the start page, special ones first, then the most used.</summary>
        public ObservableCollection<Task> TopList { get; private set; }

        public CommonTasks(string path)
        {
            this.fileName = path == null ? null : Path.Combine(path, FILE_NAME);
            this.TopList = new ObservableCollection<Task>();
            current = this;
        }

        private static CommonTasks Current
        {
            get
            {
                if (current == null)
                {
                    current = new CommonTasks(null);
                }
                return current;
            }
        }

        /// <summary>
        /// Counts one more use of a task (adding it on first use) and refreshes the text shown.
        /// </summary>
        public static void AddUpdateTask(string name, string extra, string text, string description, string icon)
        {
            Task task = Current.Find(name, extra);
            if (task == null)
            {
                task = new Task() { Name = name, Extra = extra ?? string.Empty, Order = int.MaxValue };
                Current.tasks.Add(task);
            }
            task.Text = text;
            task.Description = description;
            task.Icon = icon;
            task.Count++;
            Current.Refresh();
        }

        /// <summary>
        /// Adds a task that is offered before it has been used; order ranks it among the unused
        /// ones. A task already known keeps its count.
        /// </summary>
        public static void AddDefaultTask(string name, string extra, string text, string description, string icon, int order)
        {
            Task task = Current.Find(name, extra);
            if (task == null)
            {
                task = new Task() { Name = name, Extra = extra ?? string.Empty };
                Current.tasks.Add(task);
            }
            task.Text = text;
            task.Description = description;
            task.Icon = icon;
            task.Order = order;
            Current.Refresh();
        }

        /// <summary>
        /// Adds a warning or notice that stays at the top until RemoveTask; it is not saved.
        /// </summary>
        public static void AddSpecialTask(string name, string extra, string text, string description, string icon)
        {
            if (Current.Find(name, extra) == null)
            {
                Current.tasks.Add(new Task() { Name = name, Extra = extra ?? string.Empty, Text = text, Description = description, Icon = icon, Special = true });
                Current.Refresh();
            }
        }

        public static void RemoveTask(Task task)
        {
            Current.tasks.Remove(task);
            Current.Refresh();
        }

        /// <summary>
        /// Reads the saved use counts. A missing or unreadable file leaves the list empty.
        /// </summary>
        public void Load()
        {
            this.tasks.RemoveAll(t => !t.Special);
            if (this.fileName != null && File.Exists(this.fileName))
            {
                try
                {
                    foreach (XElement item in XDocument.Load(this.fileName).Root.Elements("Task"))
                    {
                        this.tasks.Add(new Task()
                        {
                            Name = (string)item.Attribute("Name"),
                            Extra = (string)item.Attribute("Extra") ?? string.Empty,
                            Text = (string)item.Attribute("Text"),
                            Description = (string)item.Attribute("Description"),
                            Icon = (string)item.Attribute("Icon"),
                            Count = (int?)item.Attribute("Count") ?? 0,
                            Order = (int?)item.Attribute("Order") ?? int.MaxValue,
                        });
                    }
                }
                catch (Exception)
                {
                    this.tasks.RemoveAll(t => !t.Special);
                }
            }
            this.Refresh();
        }

        /// <summary>
        /// Writes the use counts of all but the special tasks.
        /// </summary>
        public void Save()
        {
            if (this.fileName == null)
            {
                return;
            }
            XElement root = new XElement("Tasks");
            foreach (Task task in this.tasks.Where(t => !t.Special))
            {
                root.Add(new XElement("Task",
                    new XAttribute("Name", task.Name ?? string.Empty),
                    new XAttribute("Extra", task.Extra ?? string.Empty),
                    new XAttribute("Text", task.Text ?? string.Empty),
                    new XAttribute("Description", task.Description ?? string.Empty),
                    new XAttribute("Icon", task.Icon ?? string.Empty),
                    new XAttribute("Count", task.Count.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("Order", task.Order.ToString(CultureInfo.InvariantCulture))));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(this.fileName));
            new XDocument(root).Save(this.fileName);
        }

        private Task Find(string name, string extra)
        {
            return this.tasks.FirstOrDefault(t => t.Name == name && t.Extra == (extra ?? string.Empty));
        }

        private void Refresh()
        {
            List<Task> top = this.tasks.Where(t => t.Special)
                .Concat(this.tasks.Where(t => !t.Special).OrderByDescending(t => t.Count).ThenBy(t => t.Order))
                .Take(TOP_COUNT).ToList();
            this.TopList.Clear();
            foreach (Task task in top)
            {
                this.TopList.Add(task);
            }
        }
    }
}
