// Stand-in for the NativeUI menu library, which NuGet does not serve: its items.
using NativeUI.UI;

namespace NativeUI.UI
{
    public abstract class BaseElement
    {
        protected BaseElement(string name, string text, string description, bool enabled)
        {
            Name = name;
            Text = text;
            Description = description;
            IsEnabled = enabled;
        }

        public string Name { get; }
        public string Text { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }

        /// <summary>What the accept key does on this item.</summary>
        internal abstract void Activate();
    }
}

namespace NativeUI
{
    public delegate void ItemClickedEvent(BaseElement sender);
    public delegate void ItemCheckedEvent(BaseElement sender, bool newValue);

    public class UIMenuItem : BaseElement
    {
        public UIMenuItem(string name, string text, string description, bool enabled) : base(name, text, description, enabled) { }

        public UIMenu NestedMenu { get; set; }
        public event ItemClickedEvent OnClick;

        internal override void Activate()
        {
            OnClick?.Invoke(this);
            if (NestedMenu != null)
                UIMenu.Show(NestedMenu);
        }
    }

    public class UIMenuCheckboxItem : BaseElement
    {
        public UIMenuCheckboxItem(string name, string text, string description, bool enabled, bool isChecked) : base(name, text, description, enabled)
        {
            IsChecked = isChecked;
        }

        /// <summary>Setting it from code raises nothing.</summary>
        public bool IsChecked { get; set; }
        public event ItemCheckedEvent OnCheckedChanged;

        internal override void Activate()
        {
            IsChecked = !IsChecked;
            OnCheckedChanged?.Invoke(this, IsChecked);
        }
    }
}
