/*
 * Builds a form from a loaded ProductLua. It adds one button per button command, a two-column list
 * of the product's messages kept current through change events, and a list of the message history.
 * The history is fed from other threads through the synchronization context captured here, so the
 * constructor must run on the window's thread. A red label shows the error message when the
 * product's Lua failed to load.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using HyperDeck.UserControls;
using HyperDeck.ViewModel;

namespace HyperDeck
{
    /// <summary>
    /// Shows the product's messages and buttons and the message history
    /// </summary>
    internal class MainWindow : Form
    {
        /// <summary>
        /// Filled by AddMessage; the second cell of each row is rewritten whenever its message
        /// raises PropertyChanged.
        /// </summary>
        private readonly ListView messages = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };

        public MainWindow(ProductLua product, ReadOnlyObservableCollection<string> history)
        {
            Text = product.Product + " " + product.ProtocolVersion;
            Width = 800;
            Height = 600;

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            foreach (IInputButton b in product.ButtonCommands.Values)
            {
                Button button = new Button { Text = b.Name, AutoSize = true };
                // Each loop pass has its own b, so every button runs its own command, always with
                // a null parameter.
                button.Click += (sender, e) => b.Command.Execute(null);
                buttons.Controls.Add(button);
            }

            messages.Columns.Add("Name", 250);
            messages.Columns.Add("Value", 500);
            foreach (MessageObject m in product.Messages)
                AddMessage(m);
            product.Messages.CollectionChanged += (sender, e) =>
            {
                if (e.NewItems != null)
                    foreach (MessageObject m in e.NewItems)
                        AddMessage(m);
            };

            // The history changes on the comms threads: each change is posted, in order, to the
            // window's thread and made there to the list (the oldest dropped, the newest added).
            ListBox historyList = new ListBox { Dock = DockStyle.Bottom, Height = 220, HorizontalScrollbar = true };
            SynchronizationContext context = SynchronizationContext.Current;
            ((INotifyCollectionChanged)history).CollectionChanged += (sender, e) => context.Post(x =>
            {
                if (e.OldItems != null)
                    historyList.Items.RemoveAt(e.OldStartingIndex);
                if (e.NewItems != null)
                {
                    historyList.Items.Add(((string)e.NewItems[0]).Replace("\r\n", "  "));
                    historyList.TopIndex = historyList.Items.Count - 1;
                }
            }, null);

            Label error = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = Color.Red, Text = product.ErrorMessage, Visible = product.LuaLoadFail };

            // The Fill control is added first and the docked ones after, because WinForms docks
            // the last-added control outermost. That puts the error label at the very top, the
            // buttons under it and the history at the bottom, and the message list takes the rest.
            Controls.Add(messages);
            Controls.Add(historyList);
            Controls.Add(buttons);
            Controls.Add(error);
        }

        private void AddMessage(MessageObject m)
        {
            ListViewItem item = messages.Items.Add(m.Name);
            item.SubItems.Add(m.Value);
            m.PropertyChanged += (sender, e) => item.SubItems[1].Text = m.Value;
        }
    }
}
