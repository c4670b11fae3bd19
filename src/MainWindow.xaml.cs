using KRT2Manager.Data;
using KRT2Manager.Logging;
using KRT2Manager.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Hardcodet.Wpf.Util;
using System.IO.Ports;

namespace KRT2Manager
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Static so the XAML command bindings and menu items can reach them through x:Static.
    /// </summary>
    public static RoutedCommand CmdExport = new RoutedCommand();
    public static RoutedCommand CmdImport = new RoutedCommand();
    public static RoutedCommand CmdKRT2 = new RoutedCommand();
    public static RoutedCommand CmdAbout = new RoutedCommand();

    private StationEntries stationList;
    public StationEntries StationList { get { return stationList; } }

    private Logger logger = new Logger(typeof(MainWindow));

    /// <summary>
    /// Set on mouse down when an already selected row of a multi-selection is pressed. The
    /// deselection is deferred to mouse up so that a drag can still carry the whole selection.
    /// </summary>
    private DataGridRow UnselectRow; // will hold the row we should unselect on mouse up, if required

     public MainWindow()
     {
       InitializeComponent();

       // The grid is bound to this same resource instance, so every change must go through this
       // field and never replace it.
       stationList = FindResource("stationList") as StationEntries;

      // get the values from the station entries member 
      stationList.LoadFromList(Settings.Default.LastStationEntries);

      // prepare the popup to be a drag helper
      this.ResetDragDrop();
    }

    /// <summary>
    /// Add a new empty line to the DGridStations
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
      DGridStations.CancelEdit();
      StationEntry entry = new StationEntry("Station", 118.000);
      entry.Owner = StationList;
      StationList.Add(entry);
      DGridStations.Focus();
      DGridStations.ScrollIntoView(entry);
      DGridStations.SelectedItem = entry;
      // Column 1 is MHz; column 0 (Ch) is read-only and could not be edited.
      DGridStations.CurrentCell = new DataGridCellInfo(entry, DGridStations.Columns[1]); // select in the Frequency. By this the current contend can be edited by paste
      // IsEditing becomes true here, which suspends drag handling until the edit ends.
      DGridStations.BeginEdit(e);
    }

    private void BtnLineDel_Click(object sender, RoutedEventArgs e)
    {
      Button btnLineDel = sender as Button;
      // The button lives in a row template, so its DataContext is that row's entry.
      StationEntry entry = btnLineDel.DataContext as StationEntry;
      DGridStations.CancelEdit();
      StationList.Remove(entry);
    }

    private void KRTMainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      stationList = FindResource("stationList") as StationEntries;
      // save the list in the config file.
      Settings.Default.LastStationEntries = stationList.SaveToList();
      // Persists to the user settings file; the constructor reads the list back with LoadFromList.
      Settings.Default.Save();
    }

    #region DRAG & DROP

    #region DRAGDROP Dependency Propeties

    // list holding all dragged items
    public StationDnDEntries DraggedItems
    {
      get { return (StationDnDEntries)GetValue(DraggedItemsProperty); }
      set { SetValue(DraggedItemsProperty, value); }
    }

    /// <summary>
    /// A dependency property so the popup's ElementName binding sees each newly assigned drag list.
    /// </summary>
    public static readonly DependencyProperty DraggedItemsProperty = DependencyProperty.Register("DraggedItems", typeof(StationDnDEntries), typeof(MainWindow));

    #endregion

    // is the user already dragging an item?
    public bool IsDragging { get; set; }
    /// <summary>
    /// True after a plain mouse down on a row; a real drag only starts once the cursor has moved
    /// far enough.
    /// </summary>
    public bool IsDraggingPrepared { get; set; }

    // where did the user press the left mouse button?
    public Point DragingOriginPoint { get; set; }

    // does the user currently edit a cell?
    public bool IsEditing { get; set; }

    // clear all relevant DragDrop properties, in case this was performed by cancel (Esc) or by drop
    private void ResetDragDrop()
    {
      // Must run after InitializeComponent, because it touches DragPopup and DGridStations.
      IsDragging = false;
      IsDraggingPrepared = false;
      DragPopup.IsOpen = false;
      // The grid is read-only only while a drag is in progress; this restores editing.
      DGridStations.IsReadOnly = false;
      UnselectRow = null;
    }

    private void DGridStations_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // if the user works on editing a cell, we don't want to handle anything here - instead we just skip the event handler.
      if (IsEditing)
        return;

      // be sure to kick out a previously dragged line
      if (IsDragging)
      {
        // While a drag is in progress, the click is kept from the grid so the selection stays
        // unchanged.
        e.Handled = true;
        return;
      }

      UnselectRow = null;

      // start a drag procedure. first we try and find the dragged row
      DataGridRow draggedRow = UIHelpers.TryFindFromPoint<DataGridRow>((UIElement)sender, e.GetPosition(DGridStations));
      // No drag starts from outside a row or from a row being edited.
      if (draggedRow == null || draggedRow.IsEditing)
        return;
      // we actually only want to handle a drag if there are mutliselected rows and CTRL/Shift is not pressed (selecting multiple rows)
      if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
      {
        // we don't want to clear the current multiselection as the user might drag it and we want to keep it. The desired behavior is that rows get only focused 
        // and selection only occurs IF the user starts a drag (but only through PreviewMouseLeftDown; for classic drag and drop through drag events the problem is that
        // they begin only after the user has moved the cursors a few pixel with the button down, which would cause any previously selected row to be focused only and
        // not selected, which would lead to restore only the current row after d&d).
        //   * PreviewMouseDown: button is down, user focuses new row, no drag yet => as long as the user stays pressed over a row we are in PreviewMouseDown and MouseMove
        //   * PreviewMouseDown, MouseMove, MouseDrag: button is down and user drags item a few pixels
        //   * PreviewMouseUp, MouseLeave: after releasing the mouse button, neither DragDrop nor PreviewMouseUp are emitted as we just selected a row (and not dragged)
        // so basically selection only changes if there is no drag at all, just a drag attempt.
        // In case we prevented MouseLeftButtonDown event from selecting a new single row, HandleDragDropMouseUp re-selects it.
        if (draggedRow.IsSelected && DGridStations.SelectedItems.Count > 1)
        {
          // to prepare for the scenario when the user starts a drag&drop without moving the item, we only unselect it directly. if he for some reason 
          // really simply does drag&drop like this, the drag&drop fails and we want to trigger unselection on mouse up, so we prepare this by backing it up.
          // it's null before as we cleared it above and we cannot drag&drop multiple lines, so there will be at least one line left
          UnselectRow = draggedRow;
          // set this so the datagrid won't unselect anything after we re-selected one single line on mouse up event
          e.Handled = true;
        }
        IsDraggingPrepared = true;
        // Measured against DGridStations, the same reference PreviewMouseMove uses for the
        // distance check.
        DragingOriginPoint = e.GetPosition(DGridStations);
      }
    }

    /// <summary>
    /// Depending on whether we are dragging, we want to drop OR just handle a standard mouse up.
    /// On mouseup we drop the dragged item (if we are in a d&d) and reset any modified states (popup vis, drag variables...)
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void HandleDragDropMouseUp(object sender, MouseButtonEventArgs e)
    {
      if (IsDragging && !IsEditing)
      {
      // A drop happened, so the deferred single-row deselect must not run.
      UnselectRow = null;
      // init the target
      StationEntry target = null;
      // The drop index is read before the dragged items are removed and then clamped. Example:
      // A,B,C,D,E with B,C dropped on E gives index 4. After removal A,D,E has 3 items, so the
      // index is clamped to 3, giving A,D,E,B,C.
      Point mouseUpPos = e.GetPosition(DGridStations);

      // try to find the underlying visual target row
      DataGridRow visualTarget = UIHelpers.TryFindFromPoint<DataGridRow>(DGridStations, mouseUpPos);

      // Without a row under the cursor, the flags are reset, but the items are still moved, to the
      // top of the list.
      if (visualTarget == null)
      {
        // no row to drop -> reset properties
        ResetDragDrop();
      }
      else
        target = visualTarget.Item as StationEntry;

      // the new index might be the underlying position
      int newIndex;

      // if the user just drops onto this DataGrid and there is no underlying row for him to drop in, just use the first position.
      if (target != null)
        newIndex = stationList.IndexOf(target);
      else
        newIndex = 0;

      // remove the dragged elements
      foreach (StationEntry sta in DraggedItems)
      { stationList.Remove(sta); }

      // we read the index before as it might change after we removed the track...
      if (newIndex > stationList.Count)
        newIndex = stationList.Count;

      // insert the dragged elements at the drop index
      foreach (StationEntry sta in DraggedItems)
      { stationList.Insert(newIndex++, sta); }

      // restore multiple selection
      DGridStations.SelectedItems.Clear();
      // Reselects the moved block so it stays selected at its new position.
      foreach (StationEntry sta in DraggedItems)
      {
        DGridStations.SelectedItems.Add(sta);
      }

      // reset DragDrop properties
      ResetDragDrop();
      DGridStations.Focus();
      }
      else
      {
        // A click without a drag: clearing the flag stops later moves from starting a drag without
        // a new mouse down.
        IsDraggingPrepared = false;
        // Ctrl held at release deselects only the pressed row; otherwise the pressed row becomes
        // the single selected row.
        if (!IsEditing && UnselectRow != null)
        {
          // if we want to reselect one row, clear everything before
          if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
          {
            // only clear the current row :)
            UnselectRow.IsSelected = false;
          }
          else
          { 
            DGridStations.SelectedItems.Clear();
            UnselectRow.IsSelected = true;
          }
          UnselectRow = null;
        }
      }
    }

    private void DGridStations_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      this.HandleDragDropMouseUp(sender, e);
    }

    #region DRAG & DROP - Edit Cells

    /// <summary>
    /// We want to disable drag&drop while we edit a cell, so we want to disable rows even trying to d&d
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DGridStations_OnBeginEdit(object sender, DataGridBeginningEditEventArgs e)
    {
      IsEditing = true;

      // be sure to kick out a previously dragged line
      if (IsDragging)
      {
        // Starting a cell edit aborts any drag in progress.
        ResetDragDrop();
      }
    }

    private void DGridStations_OnEndEdit(object sender, DataGridCellEditEndingEventArgs e)
    {
      IsEditing = false;
    }

    #endregion

    private void DGridStations_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      // if we are dragging and no edit is pending or underway, handle it
      if (!IsDraggingPrepared && !IsDragging)
        return;

      // only drag while the left button is pressed
      if (e.LeftButton == MouseButtonState.Pressed)
      {

        // hack: we get jittering MouseMove events while clicking (not moving the mouse), e.g. MouseMove events but no movement (0|0)
        // if we click and release a line (e.g. without dragging!), we also seem to get a little mouse movement, which shouldn't kick off d&d
        // but the result is that the line gets re-inserted on MouseUp, which changes the sorting order which is unintended.
        // hence the user should actually drag the line 3px to activate d&d.
        int mouseMovement = (int)(Math.Abs(DragingOriginPoint.X - e.GetPosition(DGridStations).X) + Math.Abs(DragingOriginPoint.Y - e.GetPosition(DGridStations).Y));

        // Distance is |dx|+|dy|, truncated to int. For example, 1.5 and 1.4 give 2, so no drag; 2
        // and 1 give 3, so the drag starts.
        if (!IsDragging && mouseMovement >= 3)
        {
          // With nothing selected no drag starts, and IsDraggingPrepared stays set until mouse up.
          if (DGridStations.SelectedItems.Count > 0)
          {
            DraggedItems = new StationDnDEntries(DGridStations, stationList);
            IsDragging = true;
            // Read-only so that no cell enters edit mode while rows are being dragged.
            DGridStations.IsReadOnly = true;
          }
        }

        // if we are dragging, handle the move
        if (IsDragging)
        {
          // make it visible
          DragPopup.IsOpen = true;
          DragPopup_HandleMouseMove(e);

          // Handled so the grid does not process the move itself while dragging.
          e.Handled = true;
        }
      }
    }

    // while the popup is visible, hook the preview mouse move and left button up for a fast path
    private void DragPopup_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      // if we are not dragging, just exit the handler
      if (!IsDragging)
        return;

      // The popup sits under the cursor and takes the mouse, so it has to drive the drag itself.
      this.DragPopup_HandleMouseMove(e);
    }

    private void DragPopup_HandleMouseMove(MouseEventArgs e)
    {
      // position the popup
      Size popupSize = new Size(this.DragPopup.ActualWidth, this.DragPopup.ActualHeight);
      // Placement is Relative to the window, so the position is taken against this window and puts
      // the popup's corner at the cursor.
      this.DragPopup.PlacementRectangle = new Rect(e.GetPosition(this), popupSize);

      // check for autoscroll - because we need a visual target (especially for autoscroll on the most top and most bottom of the list) we check for all items, not only the selected ones
      DataGridRow lastRow = UIHelpers.GetVisualChild<DataGridRow>(DGridStations);
      ScrollViewer dgScrollViewer = UIHelpers.GetVisualChild<ScrollViewer>(DGridStations);
      // Without a realized row or scroll viewer, there is no autoscroll.
      if (dgScrollViewer != null && lastRow != null)
      {
        Point mousePos = e.GetPosition(dgScrollViewer);

        // Runs on every mouse move during a drag.
        this.logger.Trace("PreviewOnMouseMove: DGridStations.ColumnHeaderHeight: " + this.DGridStations.ColumnHeaderHeight + " Pos.Y: " + mousePos.Y);

        // scroll up (near the top of the visible part)
        if (mousePos.Y > lastRow.ActualHeight && mousePos.Y < lastRow.ActualHeight + 10)
        { 
          // The upper band starts one row height below the viewer top and is 10 px tall. Example:
          // with 22 px rows, it spans Y 22 to 32.
          dgScrollViewer.LineUp();
        }
        // scroll down (near the bottom of the visible part)
        else if (mousePos.Y > (dgScrollViewer.ActualHeight - 10) && mousePos.Y < (dgScrollViewer.ActualHeight))
        {
          // The lower band is the last 10 px of the viewer. Example: with a height of 400, it
          // spans Y 390 to 400.
          dgScrollViewer.LineDown();
        }
      }
    }

    // hook the popup's preview mouse button up for fast drop
    private void DragPopup_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      // Dropping over the popup takes the same path as dropping over the grid.
      this.HandleDragDropMouseUp(sender, e);
    }
        #endregion // DRAG & DROP

    #region CMD & Menu

    private void SaveStationEntriesToFile(StationEntries list)
    {
      SaveFileDialog dlg = new SaveFileDialog();
      dlg.FileName = "Stations";
      dlg.DefaultExt = ".dtls";
      dlg.Filter = "Station files|*.dtls|Excel Text File|*.csv";

      if (dlg.ShowDialog() == true)
      {
        // Both filter choices write the same format through SaveToStream; the choice only sets the
        // extension.
        using (TextWriter writer = new StreamWriter(dlg.FileName))
        {
          list.SaveToStream(writer);
        }
      }
    }

    private StationEntries LoadStationEntriesFromFile()
    {
      // Configure open file dialog box
      Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
      dlg.FileName = "";
      dlg.DefaultExt = ".dtls"; // Required file extension 
      dlg.Filter = "Station files & Excel text files|*.dtls;*.csv|All files|*.*"; // Filter files by extension 
      // Show open file dialog box
      if (dlg.ShowDialog() == true)
      {
        var list = new StationEntries();

        using (TextReader reader = new StreamReader(dlg.FileName))
        {
          list.LoadFromStream(reader);
        }

        return list;
      }
      // Null when the dialog is cancelled; callers must check for it.
      return null;
    }

    #region Open Command

    private void CmdOpenCanExecute(object sender, CanExecuteRoutedEventArgs args)
    {
      args.CanExecute = true;
    }

    private void CmdOpenExecuted(object sender, ExecutedRoutedEventArgs args)
    {
      StationEntries list = LoadStationEntriesFromFile();
      if (list != null)
      {
        // Loads into the existing bound instance instead of swapping the field.
        stationList.CopyFrom(list);
      }
    }

    #endregion // Open Command

    #region Save Command

    private void CmdSaveCanExecute(object sender, CanExecuteRoutedEventArgs args)
    {
      // If there are items...
      args.CanExecute = stationList != null && stationList.Count > 0;
    }

    private void CmdSaveExecuted(object sender, ExecutedRoutedEventArgs args)
    {
      SaveStationEntriesToFile(stationList);
    }

    #endregion // Save Command

    #region Copy Command

    private void CmdCopyCanExecute(object sender, CanExecuteRoutedEventArgs args)
    {
      // The user can copy if there are items selected...
      args.CanExecute = DGridStations.SelectedItems.Count > 0;
    }

    /// <summary>
    /// Also bound on the grid itself, so Ctrl+C inside the grid produces this line format instead
    /// of the grid's own copy.
    /// </summary>
    private void CmdCopyExecuted(object sender, ExecutedRoutedEventArgs args)
    {
      Clipboard.Clear();
      var builder = new StringBuilder();
      foreach (StationEntry entry in DGridStations.SelectedItems)
      {
        // One entry per line; paste parses each line back through the StationEntry(string)
        // constructor.
        builder.AppendLine(entry.ToString());
      }
      Clipboard.SetText(builder.ToString());
      DGridStations.Focus();
    }

    #endregion // Copy Command

    #region Cut Command

    private void CmdCutCanExecute(object sender, CanExecuteRoutedEventArgs args)
    {
      // The user can copy if there are items selected...
      args.CanExecute = DGridStations.SelectedItems.Count > 0;
    }

    private void CmdCutExecuted(object sender, ExecutedRoutedEventArgs args)
    {
      // Copy runs first, so the removed entries end up on the clipboard.
      CmdCopyExecuted(sender, args);
      // Save a list of entries
      // We do not use enumerator because we change entries list resetting selected items thus hanging up the process
      var removeList = new List<StationEntry>();
      // Snapshot first, because each Remove changes SelectedItems.
      foreach (StationEntry entry in DGridStations.SelectedItems)
      {
        removeList.Add(entry);
      }

      foreach (StationEntry entry in removeList)
      {
        stationList.Remove(entry);
      }
      DGridStations.SelectedItem = null;
      DGridStations.Focus();
    }

    #endregion // Cut Command

    #region Paste Command

    private void CmdPasteCanExecute(object sender, CanExecuteRoutedEventArgs args)
    {
      // Only if there is sowething in the clipboard format
      args.CanExecute = Clipboard.ContainsText();
    }

    private void CmdPasteExecuted(object sender, ExecutedRoutedEventArgs args)
    {
      // Paste from a clipboard
      if (Clipboard.ContainsText())
      {
        string text = Clipboard.GetText();
        // Only CRLF separates entries, and empty lines are dropped.
        string[] linesArray = text.Split(new string[] { "\r\n"}, StringSplitOptions.RemoveEmptyEntries);
        int Inserted = DGridStations.SelectedIndex;
        // With no selection, insertion starts at the end. Example: with 5 entries, the first
        // pasted line lands at index 5.
        if(Inserted < 0)
          Inserted = stationList.Count - 1;
        foreach (string stationEntry in linesArray)
        {
          // Unparseable lines are skipped; the others are still inserted one after another.
          try
          {
            StationEntry station = new StationEntry(stationEntry);
            stationList.Insert(++Inserted, station);
            DGridStations.ScrollIntoView(station);
          }
          catch (StationEntryParseException)
          {
          }
        }
        DGridStations.Focus();
      }
    }

    #endregion // Paste Command

    #region Export Command

    private void CmdExportCanExecute(object sender, CanExecuteRoutedEventArgs args)
    {
      // The user can export if there are items selected...
      args.CanExecute = DGridStations.SelectedItems.Count > 0;
    }

    private void CmdExportExecuted(object sender, ExecutedRoutedEventArgs args)
    {
      // Create list of selected stations
      StationEntries list = new StationEntries(DGridStations.SelectedItems);
      // Writes only the selected entries, through the same dialog as Save.
      SaveStationEntriesToFile(list);
    }
    #endregion // Export Command

    #region Import Command

    private void CmdImportCanExecute(object sender, CanExecuteRoutedEventArgs args)
    {
      // The user can import anytime
      args.CanExecute = true;
    }

    private void CmdImportExecuted(object sender, ExecutedRoutedEventArgs args)
    {
      // Entries are inserted after the selected row, or appended when nothing is selected, in file
      // order.
      int Inserted = DGridStations.SelectedIndex;
      if (Inserted < 0)
        Inserted = stationList.Count - 1;

      StationEntries list = LoadStationEntriesFromFile();
      if (list != null)
      {
        foreach (StationEntry station in list)
        {
          stationList.Insert(++Inserted, station);
          DGridStations.ScrollIntoView(station);
        }
      }
    }
    #endregion // Import Command

    #region KRT2Control Command

    private void CmdKRT2CanExecute(object sender, CanExecuteRoutedEventArgs args)
    {
      // The user can always call KRT2 Controler
      args.CanExecute = true;
    }

    private void CmdKRT2Executed(object sender, ExecutedRoutedEventArgs args)
    {
      RadioControl radioControl = new RadioControl();
      radioControl.Owner = this;
      // Modal and owned by this window.
      radioControl.ShowDialog();
    }
    #endregion // KRT2Control Command

    #region About Command

    private void CmdAboutCanExecute(object sender, CanExecuteRoutedEventArgs args)
    {
      // The user can always call the About box
      args.CanExecute = true;
    }

    private void CmdAboutExecuted(object sender, ExecutedRoutedEventArgs args)
    {
      AboutBox aboutBox = new AboutBox();
      aboutBox.ShowDialog();
    }
    #endregion // About Command

    #endregion // CMD & Menu
  }
}
