// Stand-in for the game engine's movie and selector view models (TaleWorlds.GauntletUI.Data,
// TaleWorlds.Core.ViewModelCollection): a movie file's widgets bound to a view model by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Library;

namespace TaleWorlds.GauntletUI.Data
{
    /// <summary>
    /// An attribute "@Name" binds a widget to the property Name of its data source, "{Name}" in
    /// DataSource makes that property's value the data source of the widget and its children, and
    /// Command.Click names the data source's method that a click calls. Every name is resolved
    /// when the movie loads, so a view that binds a wrong name fails there.
    /// </summary>
    public class GauntletMovie
    {
        private const BindingFlags AnyMethod = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly ViewModel _dataSource;

        private readonly List<Widget> _widgets = new List<Widget>();

        public GauntletMovie(string path, ViewModel dataSource)
        {
            this._dataSource = dataSource;
            this.AddWidget(XElement.Load(path), "", 0);
        }

        /// <summary>
        /// Prints each widget's attributes with their current values. The children of a widget
        /// whose IsVisible is false are not shown.
        /// </summary>
        public void Print(TextWriter output)
        {
            int hiddenBelowDepth = int.MaxValue;
            foreach (Widget widget in this._widgets)
            {
                if (widget.Depth > hiddenBelowDepth)
                {
                    continue;
                }

                hiddenBelowDepth = int.MaxValue;
                foreach (XAttribute attribute in widget.Attributes)
                {
                    string line = new string(' ', 2 * widget.Depth) + widget.Tag + " " + attribute.Name;
                    if (!attribute.Value.StartsWith("@"))
                    {
                        output.WriteLine(line + " = " + attribute.Value);
                        continue;
                    }

                    string path = widget.Context + attribute.Value.Substring(1);
                    object value = this.Read(path);
                    output.WriteLine(line + " @" + path + " = " + Format(value));
                    if (attribute.Name == "IsVisible" && false.Equals(value))
                    {
                        hiddenBelowDepth = widget.Depth;
                    }
                }
            }
        }

        /// <summary>
        /// What dragging a slider, ticking a box or picking an entry does: the bound property gets
        /// the value.
        /// </summary>
        public void SetValue(string path, string value)
        {
            if (!this._widgets.Any(widget => widget.Attributes.Any(attribute => attribute.Value.StartsWith("@") && widget.Context + attribute.Value.Substring(1) == path)))
            {
                throw new ArgumentException("No widget is bound to " + path);
            }

            int split = path.LastIndexOf('.');
            object owner = this.Read(path.Substring(0, split + 1));
            PropertyInfo property = owner.GetType().GetProperty(path.Substring(split + 1));
            property.SetValue(owner, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
        }

        public void Click(string command)
        {
            Widget button = this._widgets.FirstOrDefault(widget => (string)widget.Element.Attribute("Command.Click") == command)
                ?? throw new ArgumentException("No button has the command " + command);
            object owner = this.Read(button.Context);
            owner.GetType().GetMethod(command, AnyMethod).Invoke(owner, null);
        }

        private void AddWidget(XElement element, string context, int depth)
        {
            string dataSource = (string)element.Attribute("DataSource");
            if (dataSource != null)
            {
                context += dataSource.Trim('{', '}') + ".";
                TypeOf(this._dataSource.GetType(), context);
            }

            foreach (XAttribute attribute in element.Attributes().Where(attribute => attribute.Value.StartsWith("@")))
            {
                TypeOf(this._dataSource.GetType(), context + attribute.Value.Substring(1));
            }

            string command = (string)element.Attribute("Command.Click");
            if (command != null && TypeOf(this._dataSource.GetType(), context).GetMethod(command, AnyMethod) == null)
            {
                throw new MissingMethodException("The data source has no command " + command);
            }

            this._widgets.Add(new Widget { Element = element, Context = context, Depth = depth });
            foreach (XElement child in element.Elements())
            {
                this.AddWidget(child, context, depth + 1);
            }
        }

        /// <summary>
        /// Empty names are skipped, so a widget's context ("" or "Selector.") reads as a path too.
        /// </summary>
        private object Read(string path)
        {
            object value = this._dataSource;
            foreach (string name in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                value = value?.GetType().GetProperty(name).GetValue(value);
            }

            return value;
        }

        private static Type TypeOf(Type type, string path)
        {
            foreach (string name in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                type = (type.GetProperty(name) ?? throw new MissingMemberException("The data source has no property " + path)).PropertyType;
            }

            return type;
        }

        private static string Format(object value)
        {
            return value is IEnumerable items && !(value is string)
                ? string.Join(", ", items.Cast<object>())
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private class Widget
        {
            public XElement Element;

            public string Context;

            public int Depth;

            public string Tag => this.Element.Name.LocalName;

            public List<XAttribute> Attributes => this.Element.Attributes().ToList();
        }
    }
}

namespace TaleWorlds.Core.ViewModelCollection
{
    public class SelectorItemVM : ViewModel
    {
        public SelectorItemVM(string stringItem)
        {
            this.StringItem = stringItem;
        }

        [DataSourceProperty]
        public string StringItem { get; }

        public override string ToString() => this.StringItem;
    }

    /// <summary>
    /// The change callback runs whenever the selected index changes, and only then.
    /// </summary>
    public class SelectorVM<T> : ViewModel where T : SelectorItemVM
    {
        private readonly Action<SelectorVM<T>> _onChange;

        private int _selectedIndex;

        /// <summary>
        /// An index outside the items selects nothing, so with the list still empty the selection
        /// starts at -1.
        /// </summary>
        public SelectorVM(int selectedIndex, Action<SelectorVM<T>> onChange)
        {
            this._selectedIndex = selectedIndex < this.ItemList.Count ? selectedIndex : -1;
            this._onChange = onChange;
        }

        [DataSourceProperty]
        public List<T> ItemList { get; } = new List<T>();

        [DataSourceProperty]
        public T SelectedItem => this._selectedIndex >= 0 && this._selectedIndex < this.ItemList.Count ? this.ItemList[this._selectedIndex] : null;

        [DataSourceProperty]
        public int SelectedIndex
        {
            get
            {
                return this._selectedIndex;
            }
            set
            {
                if (value != this._selectedIndex)
                {
                    this._selectedIndex = value;
                    OnPropertyChanged("SelectedIndex");
                    this._onChange?.Invoke(this);
                }
            }
        }

        public void AddItem(T item) => this.ItemList.Add(item);
    }
}
