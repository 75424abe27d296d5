// Stand-in for the NativeUI menu library, which NuGet does not serve: one menu is open at a time,
// driven by the keys in Options and drawn through the game's Graphics.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using NativeUI.UI;

namespace NativeUI
{
    public class UIMenu
    {
        public static class Options
        {
            public static Keys AcceptKey = Keys.NumPad5;
            public static Keys UpKey = Keys.NumPad8;
            public static Keys DownKey = Keys.NumPad2;
            public static Keys LeftKey = Keys.NumPad4;
            public static Keys RightKey = Keys.NumPad6;
            /// <summary>
            /// None of these four flags is read in this stub, so no controller input, menu sound or
            /// blocking of movement or phone follows from them as it does in the library.
            /// </summary>
            public static bool enableControllerSupport;
            public static bool enableMenuSounds;
            public static bool disablePlayerMovementWhenMenuIsOpened;
            public static bool disablePhoneWhenMenuIsOpened;
        }

        private const float Left = 30f, Top = 30f, Width = 430f, BannerHeight = 107f, RowHeight = 34f;
        private static readonly GTA.Font font = new GTA.Font("Arial", 20f, FontScaling.Pixel);
        private static UIMenu openMenu;

        private readonly string title;
        private readonly string subtitle;
        private readonly Texture banner;
        private readonly List<BaseElement> items = new List<BaseElement>();
        private int selected;
        private int firstVisible;

        public UIMenu(string title, string subtitle, Texture banner)
        {
            this.title = title;
            this.subtitle = subtitle;
            this.banner = banner;
        }

        public int MaxItemsVisibleAtOnce { get; set; } = 10;
        public bool isMenuOpened => openMenu == this;

        public void AddItem(BaseElement item) => items.Add(item);

        public static void Show(UIMenu menu)
        {
            openMenu = menu;
            menu.selected = 0;
            menu.firstVisible = 0;
        }

        public static void HideAllMenus() => openMenu = null;

        public static bool IsAnyMenuOpen() => openMenu != null;

        public static void ProcessKeyPress(GTA.KeyEventArgs e)
        {
            UIMenu menu = openMenu;
            if (menu == null || menu.items.Count == 0)
                return;

            if (e.Key == Options.UpKey)
                menu.Select((menu.selected + menu.items.Count - 1) % menu.items.Count);
            else if (e.Key == Options.DownKey)
                menu.Select((menu.selected + 1) % menu.items.Count);
            else if (e.Key == Options.AcceptKey && menu.items[menu.selected].IsEnabled)
                menu.items[menu.selected].Activate();
        }

        private void Select(int index)
        {
            selected = index;
            firstVisible = Math.Min(Math.Max(firstVisible, selected - MaxItemsVisibleAtOnce + 1), selected);
        }

        public static void ProcessDrawing(GraphicsEventArgs e)
        {
            UIMenu menu = openMenu;
            if (menu == null)
                return;

            GTA.Graphics g = e.Graphics;
            float y = Top;
            if (menu.banner != null)
                g.DrawSprite(menu.banner, new RectangleF(Left, y, Width, BannerHeight));
            g.DrawText(menu.title, new RectangleF(Left, y + 35f, Width, 40f), TextAlignment.Center, Color.White, font);
            y += BannerHeight;

            g.DrawRectangle(new RectangleF(Left, y, Width, RowHeight), Color.Black);
            g.DrawText(menu.subtitle, new RectangleF(Left + 8f, y + 5f, Width, RowHeight), TextAlignment.Left, Color.SkyBlue, font);
            y += RowHeight;

            int last = Math.Min(menu.items.Count, menu.firstVisible + menu.MaxItemsVisibleAtOnce);
            for (int i = menu.firstVisible; i < last; i++, y += RowHeight)
            {
                BaseElement item = menu.items[i];
                bool isSelected = i == menu.selected;
                Color text = !item.IsEnabled ? Color.Gray : isSelected ? Color.Black : Color.White;

                g.DrawRectangle(new RectangleF(Left, y, Width, RowHeight), isSelected ? Color.WhiteSmoke : Color.FromArgb(160, 0, 0, 0));
                g.DrawText(item.Text, new RectangleF(Left + 8f, y + 5f, Width - 16f, RowHeight), TextAlignment.Left, text, font);
                if (item is UIMenuCheckboxItem checkbox)
                    g.DrawText(checkbox.IsChecked ? "[X]" : "[ ]", new RectangleF(Left + 8f, y + 5f, Width - 16f, RowHeight), TextAlignment.Right, text, font);
            }

            string description = menu.items.Count > 0 ? menu.items[menu.selected].Description : null;
            if (!string.IsNullOrEmpty(description))
            {
                g.DrawRectangle(new RectangleF(Left, y + 4f, Width, RowHeight * 2), Color.FromArgb(160, 0, 0, 0));
                g.DrawText(description, new RectangleF(Left + 8f, y + 8f, Width - 16f, RowHeight * 2), TextAlignment.Left, Color.White, font);
            }
        }
    }
}
