/*
 * Shared base for add-in dialogs that list objects of type T in a managed list box, style their
 * buttons and panels, and show load status. Init must run first: it stores the list box and status
 * label, applies dialog styles, then calls the EnableDisable hook. Background loading goes
 * StartLoad, Fill, EndLoad, each marshalling its work onto the UI thread with Invoke. Each list
 * entry wraps the object in a ControlItem, so the selection helpers unwrap the selected entry back
 * to T.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Talvezo.DotNet.WinUtils.WinForms;
using AddinInterfaces.Models;
using AddinUI.Events;
using static DotNetUtils.ExceptionUtils;
using static DotNetUtils.ReflectionUtils;
using static DotNetUtils.Utils;

namespace AddinUI
{
	public class AddinBaseForm<T, TList> : Form where TList : System.Collections.IList
	{
		/// <summary>
		/// One tooltip is shared by every control; its delays are in milliseconds.
		/// </summary>
		protected ToolTip _toolTip = new ToolTip { AutoPopDelay = 5000, InitialDelay = 100, ReshowDelay = 500, ShowAlways = true };
		protected ListBox _managedListBox;
		protected Label _labelStatus;

		/// <summary>
		/// Set by StartLoad and cleared by EndLoad so subclasses can tell whether a load is
		/// running.
		/// </summary>
		protected bool _isDialogLoading = false;

		public AddinInterfaces.Interfaces.ICallContext Context { get; set; }
		public AddinInterfaces.Models.ControlObjects ControlObjects { get; set; }

		protected ControlItem<T> SelectedListItem => SelectedListItemByIndex(_managedListBox.SelectedIndex);

		/// <summary>
		/// A negative index, such as the -1 of an empty selection, yields null instead of throwing.
		/// </summary>
		protected ControlItem<T> SelectedListItemByIndex(int index)
		{
			if (index >= 0)
			{
				return _managedListBox.Items[index] as ControlItem<T>;
			}

			return null;
		}

		protected T SelectedObject => SelectedObjectByIndex(_managedListBox.SelectedIndex);

		/// <summary>
		/// With no selection this returns default(T), which is null for reference types.
		/// </summary>
		protected T SelectedObjectByIndex(int index)
		{
			var obj = SelectedListItemByIndex(index);

			if (obj == null)
			{
				return default(T);
			}

			return obj.Value;
		}



		protected virtual void EnableDisable() { }

		protected void UpdateTooltip(Control c, string strTip, string title = null)
		{
			// Skips the update when the text is unchanged, which keeps the title as it was.
			// ToolTipTitle belongs to the shared ToolTip, so a new title shows for every control's
			// tip.
			if (_toolTip.GetToolTip(c) != strTip)
			{
				if (title == null)
				{
					title = "Field Description";
				}
				_toolTip.ToolTipTitle = title;
				_toolTip.SetToolTip(c, strTip);
			}
		}

		/// <summary>
		/// Non-buttons are ignored. The handlers wired here swap the background image for hover,
		/// press, release, leave and disabled states.
		/// </summary>
		protected void ApplyButton(Control control)
		{
			var button1 = control as Button;

			if (button1 == null)
			{
				return;
			}

			button1.MouseLeave += Button_MouseLeave;
			button1.MouseEnter += Button_MouseHover;
			button1.EnabledChanged += Button_EnabledChanged;
			button1.MouseUp += Button_MouseUp;
			button1.MouseDown += Button_MouseDown;
			button1.FlatStyle = FlatStyle.Flat;
			button1.BackgroundImage = Properties.Resources.button_normal;
			button1.BackgroundImageLayout = ImageLayout.Zoom;
			button1.FlatAppearance.BorderSize = 0;
			button1.BackColor = Color.Transparent;
			button1.FlatAppearance.MouseOverBackColor = Color.Transparent;
			button1.FlatAppearance.MouseDownBackColor = Color.Transparent;
			button1.FlatAppearance.BorderColor = Color.FromArgb(0, 255, 255, 255);
			button1.TabStop = false;
			// Stops the button from taking the default-button look.
			button1.NotifyDefault(false);
		}

		protected virtual void SetDialogStyles()
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			BackColor = Color.White;
			ShowIcon = true;
			Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			// Only top-level controls are visited here; nested panels are handled recursively by
			// ApplyPanelStyle.
			foreach (Control control in Controls)
			{
				ApplyButton(control);
				var panel = control as Panel;
				if (panel != null)
				{
					ApplyPanelStyle(panel);
				}

				if (control is Panel || control is GroupBox)
				{
					// Centres horizontally and keeps Y, e.g. client width 400 and panel width 300
					// give x = 200 - 150 = 50.
					control.Location = new Point(ClientSize.Width / 2 - (control.Size.Width / 2), control.Location.Y);
				}
			}

			CenterToParent();
			KeyPreview = true;
			// Context must already be set, or this dereference fails.
			Icon = Context.UI.AppIcon;
			KeyDown += AddinBaseForm_KeyDown;

		}

		/// <summary>
		/// Recurses into nested panels, then makes labels, lists, check boxes and radio buttons
		/// fill their cell and stacks combo boxes, buttons and text boxes at the top.
		/// </summary>
		private void ApplyPanelStyle(Panel panel)
		{
			foreach (Control control in panel.Controls)
			{
				var panel1 = control as Panel;

				if (panel1 != null)
				{
					ApplyPanelStyle(panel1);
				}

				ApplyButton(control);

				if (control is Label ||
					control is ListBox ||
					control is ListView ||
					control is CheckBox ||
					control is RadioButton)
				{
					control.Dock = DockStyle.Fill;
				}
				else if (control is ComboBox ||
					control is Button ||
					control is TextBox)
				{
					control.Dock = DockStyle.Top;
				}
			}
		}

		private void AddinBaseForm_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
			{
				this.Close();
			}
		}

		/// <summary>
		/// Escape with no modifier keys closes the form and returns true so the key counts as
		/// handled.
		/// </summary>
		protected override bool ProcessDialogKey(Keys keyData)
		{
			if ((ModifierKeys == Keys.None) && (keyData == Keys.Escape))
			{
				Close();
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}

		private void Button_MouseDown(object sender, MouseEventArgs e)
		{
			var button = sender as Button;

			if (button != null)
			{
				button.BackgroundImage = Properties.Resources.button_clicked;
			}
		}

		private void Button_MouseUp(object sender, MouseEventArgs e)
		{
			var button = sender as Button;

			if (button != null)
			{
				button.BackgroundImage = Properties.Resources.button_normal;
			}
		}

		private void Button_EnabledChanged(object sender, EventArgs e)
		{
			var button = sender as Button;

			if (button != null)
			{
				button.BackgroundImage = button.Enabled ?
					Properties.Resources.button_normal :
					Properties.Resources.button_disabled;
			}
		}

		private void Button_MouseLeave(object sender, EventArgs e)
		{
			var button = sender as Button;

			if (button != null)
			{
				button.BackgroundImage = Properties.Resources.button_normal;
			}
		}

		private void Button_MouseHover(object sender, EventArgs e)
		{
			var button = sender as Button;

			if (button != null)
			{
				button.BackgroundImage = Properties.Resources.button_over;
			}
		}

		/// <summary>
		/// Passing no list box leaves _managedListBox null, so the selection helpers and Fill
		/// cannot be used.
		/// </summary>
		protected virtual void Init(ListBox managedListBox = null, Label labelStatus = null)
		{
			//	mandatory before EnableDisable is called
			_managedListBox = managedListBox;

			if (_managedListBox != null)
			{
				// The list keeps its entries in sorted order, so item order does not follow the
				// order of the source list.
				_managedListBox.Sorted = true;
			}

			_labelStatus = labelStatus;
			SetDialogStyles();

			EnableDisable();

		}

		protected void StartLoad()
		{
			_isDialogLoading = true;
			// Invoke blocks until the UI thread has shown the label, so it is safe to call from a
			// worker thread.
			Invoke(new System.Action(() => UpdateLabel(false, "Loading...")));
		}

		protected void EndLoad(bool success)
		{
			_isDialogLoading = false;

			Invoke(new System.Action(() => {
				EnableDisable();
				UpdateLabel(success, success ? "" : "Error loading...");
			}));
		}

		/// <summary>
		/// Returns false for null input or when adding throws; the exception raised inside Invoke
		/// reaches this catch and is logged. A null filter adds every item.
		/// </summary>
		protected bool Fill(TList items, BeforeAddItem onBeforeAddItem)
		{
			try
			{
				if (items == null)
				{
					return false;
				}

				Invoke(new System.Action(() => {
					foreach (T item in items)
					{
						if (onBeforeAddItem == null || onBeforeAddItem(item))
						{
							// Falls back to the Name property when DisplayName gives null.
							string name = item.GetPropertyValue<string>("DisplayName") ?? item.GetPropertyValue<string>("Name");
							_managedListBox.Items.Add(new ControlItem<T>(name, item));
						}
					}
					return;
				}));

				return true;
			}
			catch (Exception e)
			{
				e.LogExceptionError("Fill");
			}

			return false;
		}

		protected string GetDescriptionForItem(ListBox listBoxFields, int index)
		{
			// Out-of-range indexes return an empty string instead of throwing.
			return index >= 0 && index < listBoxFields.Items.Count ?
				SelectedListItemByIndex(index).Value.GetPropertyValue<string>("Description").ToStringOrDefault(string.Empty) : string.Empty;
		}

		protected void UpdateLabel(bool isError, string text)
		{
			Invoke(new System.Action(() => { 
				// Forms without a status label silently skip status updates.
				if (_labelStatus == null) 
				{ return; }

				_labelStatus.ForeColor = isError ? Color.Red : SystemColors.HotTrack;
				_labelStatus.Text = text;
			}));
		}
	}

	public class AddinBaseWinForm<T, TList> : AddinBaseForm<T, TList> where TList : System.Collections.IList
	{

	}
}
