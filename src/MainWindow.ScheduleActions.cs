/*
 * Implements the schedule-related actions of the main window. It turns the editor controls into a
 * validated ScheduleEntry, then adds, toggles, re-enables or deletes entries in
 * scheduler.Settings.Schedules. After most changes it calls SaveSettings and RefreshMainView with
 * a single DateTime.Now value. RefreshScheduleList keeps one PanelItem per listed schedule, in
 * order, reusing rows when the ids still line up. LoadSettingsToUi copies the stored settings and
 * draft values into the controls, and SaveSettingsFromUi and SaveClockSettings copy them back and
 * apply their side effects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

public partial class MainWindow
    {
        /// <summary>
        /// Fills the process picker with the distinct names of other running programs that own a
        /// main window, each with ".exe" appended and sorted case-insensitively.
        /// </summary>
        private void PopulateRunningProcesses()
        {
            try
            {
                // The case-insensitive set collapses several instances of one program, and names
                // that differ only in case, into a single entry.
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Process[] processes = Process.GetProcesses();
                int currentPid = Process.GetCurrentProcess().Id;
                for (int i = 0; i < processes.Length; i++)
                {
                    // Reading Id, MainWindowHandle or ProcessName can throw if a process exits or
                    // cannot be queried, so each process gets its own try; one failure skips only
                    // that process.
                    try
                    {
                        // The tool's own process is left out, and so are processes without a main
                        // window handle, which keeps background services out of the list.
                        if (processes[i].Id == currentPid) continue;
                        if (processes[i].MainWindowHandle == IntPtr.Zero) continue;
                        if (string.IsNullOrWhiteSpace(processes[i].ProcessName)) continue;
                        seen.Add(processes[i].ProcessName + ".exe");
                    }
                    catch { }
                    finally { processes[i].Dispose(); }
                }
                List<string> names = new List<string>(seen);
                names.Sort(StringComparer.OrdinalIgnoreCase);
                // If anything outside the per-process loop throws, the outer catch leaves the
                // combo box's previous ItemsSource in place.
                processComboBox.ItemsSource = names;
            }
            catch { }
        }

        /// <summary>
        /// Puts the chosen file's full path into the target box only when the dialog returns true;
        /// cancelling leaves the current text as it is.
        /// </summary>
        private void BrowseTargetFile(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog { Title = "대상 실행 파일 선택", Filter = "프로그램 파일 (*.exe;*.bat;*.cmd;*.com)|*.exe;*.bat;*.cmd;*.com|모든 파일 (*.*)|*.*" };
            bool? result = dialog.ShowDialog(this);
            if (result == true) targetTextBox.Text = dialog.FileName;
        }

        /// <summary>
        /// Reads the editor controls into a new ScheduleEntry for the given repeat mode. On success
        /// it also stores the inputs as the draft through SaveDraft. On failure it returns false,
        /// leaves draft null and sets error to a message meant for the user.
        /// </summary>
        private bool TryBuildSchedule(Phase repeat, int weeklyMask, int monthlyDay, out ScheduleEntry draft, out string error)
        {
            draft = null; error = string.Empty;
            PowerAction draftTask = GetSelectedAction();
            string targetText = (targetTextBox.Text ?? string.Empty).Trim();
            string argsText = (argumentsBox.Text ?? string.Empty).Trim();
            // Cancel, Abort and Custom act on a named program, so these three actions need a
            // non-blank target. Other actions accept an empty target.
            if (draftTask == PowerAction.Cancel || draftTask == PowerAction.Abort || draftTask == PowerAction.Custom)
            {
                if (string.IsNullOrWhiteSpace(targetText)) { error = "대상 프로그램 이름 또는 경로를 입력해 주세요"; return false; }
            }
            // SpecificDateIso is always filled, using today when no date is picked, even when
            // LimitToSpecificDate is false, so the field is never empty in a saved entry.
            ScheduleEntry item = new ScheduleEntry { Task = draftTask, TaskParam = targetText, TaskArgs = argsText, Repeat = repeat, WeeklyDaysMask = weeklyMask, MonthlyDay = monthlyDay, LimitToSpecificDate = specificDateCheck.IsChecked == true, SpecificDateIso = (datePicker.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd") };
            // selectedCondition decides which panel's boxes are read. Low reads the countdown
            // boxes, Medium the clock boxes, High the idle boxes, and any other value falls
            // through to Critical and the usage boxes.
            if (selectedCondition == Level.Low)
            {
                item.Condition = Level.Low;
                item.Hours = ControlFactory.ReadIntOrDefault(delayHoursBox, 0, 999, 0);
                item.Minutes = ControlFactory.ReadIntOrDefault(delayMinutesBox, 0, 59, 0);
                item.Seconds = ControlFactory.ReadIntOrDefault(delaySecondsBox, 0, 59, 0);
                int total = item.GetTotalSeconds();
                // A countdown must add up to more than zero. A repeating countdown must also reach
                // one minute, so a 30-second repeating countdown is rejected while a 30-second
                // one-time countdown is accepted.
                if (total <= 0) { error = "지정 시간은 최소 1초 이상이어야 합니다"; return false; }
                if (repeat != Phase.Initial && total < 60) { error = "반복 예약의 카운트다운 간격은 최소 1분 이상이어야 합니다"; return false; }
            }
            else if (selectedCondition == Level.Medium)
            {
                item.Condition = Level.Medium;
                // Converts the 12-hour picker to 24-hour time. For example, 12 AM gives 12 % 12 +
                // 0 = 0, 12 PM gives 0 + 12 = 12, and 3 PM gives 3 + 12 = 15.
                int pickedHour = ControlFactory.ReadIntOrDefault(clockHourBox, 1, 12, 12);
                bool pm = pmButton.IsChecked == true;
                int hour24 = (pickedHour % 12) + (pm ? 12 : 0);
                item.Hours = hour24;
                item.Minutes = ControlFactory.ReadIntOrDefault(clockMinuteBox, 0, 59, 0);
                // A clock-time condition has no minimum-length check. Any hour, minute and second
                // that the boxes yield is accepted.
                item.Seconds = ControlFactory.ReadIntOrDefault(timeSecondBox, 0, 59, 0);
            }
            else if (selectedCondition == Level.High)
            {
                item.Condition = Level.High;
                item.Hours = ControlFactory.ReadIntOrDefault(idleHourBox, 0, 999, 0);
                item.Minutes = ControlFactory.ReadIntOrDefault(idleMinuteBox, 0, 59, 0);
                // Idle and usage conditions work in whole minutes, so seconds are forced to zero
                // before the one-minute minimum is checked.
                item.Seconds = 0;
                if (item.GetTotalSeconds() < 60) { error = "유휴 시간 조건은 최소 1분 이상으로 지정해 주세요"; return false; }
            }
            else
            {
                item.Condition = Level.Critical;
                item.Hours = ControlFactory.ReadIntOrDefault(usageHourBox, 0, 999, 0);
                item.Minutes = ControlFactory.ReadIntOrDefault(usageMinuteBox, 0, 59, 0);
                item.Seconds = 0;
                if (item.GetTotalSeconds() < 60) { error = "컴퓨터 사용 시간 한도는 최소 1분 이상으로 지정해 주세요"; return false; }
            }
            // The draft is saved only after every check passes, so a rejected input never
            // overwrites the remembered draft.
            SaveDraft(item);
            draft = item;
            return true;
        }

        /// <summary>
        /// Stores the current editor inputs in settings so LoadSettingsToUi can restore them later.
        /// Countdown, idle and usage values are read straight from every panel's boxes, not only
        /// the active one, so switching conditions keeps each panel's last values. Some boxes pass
        /// a different last argument here than in TryBuildSchedule, for example 30 for the
        /// countdown and idle minutes and 2 for the usage hours.
        /// </summary>
        private void SaveDraft(ScheduleEntry item)
        {
            AppSettings s = scheduler.Settings;
            s.DraftTask = item.Task;
            s.DraftCondition = item.Condition;
            s.DraftCountdownHours = ControlFactory.ReadIntOrDefault(delayHoursBox, 0, 999, 0);
            s.DraftCountdownMinutes = ControlFactory.ReadIntOrDefault(delayMinutesBox, 0, 59, 30);
            s.DraftCountdownSeconds = ControlFactory.ReadIntOrDefault(delaySecondsBox, 0, 59, 0);
            // The 24-hour clock hour is taken from the entry only when the clock condition was
            // used. Otherwise the previously stored hour is kept.
            s.DraftSpecificHour24 = item.Condition == Level.Medium ? item.Hours : s.DraftSpecificHour24;
            s.DraftSpecificMinute = ControlFactory.ReadIntOrDefault(clockMinuteBox, 0, 59, 0);
            s.DraftSpecificSecond = ControlFactory.ReadIntOrDefault(timeSecondBox, 0, 59, 0);
            s.DraftIdleHours = ControlFactory.ReadIntOrDefault(idleHourBox, 0, 999, 0);
            s.DraftIdleMinutes = ControlFactory.ReadIntOrDefault(idleMinuteBox, 0, 59, 30);
            s.DraftUsageHours = ControlFactory.ReadIntOrDefault(usageHourBox, 0, 999, 2);
            s.DraftUsageMinutes = ControlFactory.ReadIntOrDefault(usageMinuteBox, 0, 59, 0);
            s.DraftTaskParam = item.TaskParam;
            s.DraftTaskArgs = item.TaskArgs;
        }

        /// <summary>
        /// Shows the status banner. success picks the success brush for the dot, and false picks
        /// the accent brush.
        /// </summary>
        private void ShowStatus(string message, bool success = true) { messageDot.Fill = success ? ControlFactory.SuccessBrush : ControlFactory.AccentBrush; messageText.Text = message; messageBorder.Visibility = Visibility.Visible; }

        /// <summary>
        /// Validates the editor through TryBuildSchedule and reports any error in a dialog without
        /// changing anything. On success it clears miniTimerDismissed so the mini timer may show
        /// again, hands the entry to the scheduler with the same timestamp used for the refresh,
        /// saves, and shows a summary built from the repeat, task and trigger labels.
        /// </summary>
        private void AddSchedule(Phase repeat, int weeklyMask, int monthlyDay)
        {
            ScheduleEntry item; string error;
            if (!TryBuildSchedule(repeat, weeklyMask, monthlyDay, out item, out error)) { DialogHelper.ShowInputConfirm(this, error, "입력 확인"); return; }
            DateTime now = DateTime.Now; miniTimerDismissed = false; scheduler.AddOrUpdate(item, now); SaveSettings(); RefreshMainView(now); ShowStatus("예약이 추가되었습니다 · " + ScheduleFormatter.GetRepeatLabel(item) + " · " + ScheduleFormatter.GetTaskLabel(item.Task) + " (" + ScheduleFormatter.GetTriggerLabel(item) + ")", true);
        }
        /// <summary>
        /// Adds a schedule only when the repeat dialog returns true, passing along its repeat mode,
        /// weekday mask and day of month.
        /// </summary>
        private void OpenNewScheduleDialog()
        {
            RepeatScheduleWindow scheduleDialog = new RepeatScheduleWindow(this);
            bool? dialogResult = scheduleDialog.ShowDialog(); if (dialogResult != true) return;
            AddSchedule(scheduleDialog.RepeatMode, scheduleDialog.WeekdayMask, scheduleDialog.MonthDay);
        }
        /// <summary>
        /// Runs the selected action immediately without creating a schedule. It applies the same
        /// non-blank target rule as TryBuildSchedule for Cancel, Abort and Custom.
        /// </summary>
        private void RunTaskNow()
        {
            PowerAction effectiveTask = GetSelectedAction();
            string targetName = (targetTextBox.Text ?? string.Empty).Trim();
            string pasteArgs = (argumentsBox.Text ?? string.Empty).Trim();
            if (effectiveTask == PowerAction.Cancel || effectiveTask == PowerAction.Abort || effectiveTask == PowerAction.Custom)
            {
                if (string.IsNullOrWhiteSpace(targetName)) { DialogHelper.ShowInputConfirm(this, "실행하거나 종료할 대상 프로그램을 입력해 주세요", "입력 확인"); return; }
            }
            RunScheduledTask(effectiveTask, targetName, pasteArgs, null, true, 0, false);
        }
        /// <summary>
        /// Builds a one-time draft with no weekday mask and day 1, and passes it to
        /// AutoStartManager to make a desktop shortcut. TryBuildSchedule also saves the draft here
        /// as a side effect.
        /// </summary>
        private void CreateDesktopShortcut()
        {
            ScheduleEntry draft; string error;
            if (!TryBuildSchedule(Phase.Initial, 0, 1, out draft, out error)) { DialogHelper.ShowInputConfirm(this, error, "입력 확인"); return; }
            string shortcutPath, shortcutError;
            if (AutoStartManager.CreateDesktopShortcut(draft, out shortcutPath, out shortcutError)) { ShowStatus("바탕화면에 바로가기를 만들었습니다 · " + System.IO.Path.GetFileName(shortcutPath), true); return; }
            DialogHelper.ShowInputConfirm(this, "바로가기 생성 실패: " + shortcutError, "오류 안내");
        }
        /// <summary>
        /// Handles a click on a row's toggle switch. The click has already flipped the checkbox, so
        /// every early exit that refuses the change sets IsChecked back to true.
        /// </summary>
        private void ToggleScheduleEnabled(string scheduleId, CheckBox checkBox)
        {
            ScheduleEntry found = scheduler.GetSchedule(scheduleId); if (found == null) return;
            bool wantEnabled = checkBox.IsChecked == true;
            // Turning off an enabled schedule first needs EnsureUnlocked. A repeating schedule
            // then asks for a re-enable time, while a one-time schedule is disabled with a null
            // re-enable time.
            if (!wantEnabled && found.Enabled)
            {
                if (!EnsureUnlocked()) { checkBox.IsChecked = true; return; }
                if (found.Repeat != Phase.Initial)
                {
                    ScheduleReenableDialog restartDays = new ScheduleReenableDialog(this, scheduler, found, false);
                    bool? restartResult = restartDays.ShowDialog();
                    if (restartResult != true) { checkBox.IsChecked = true; return; }
                    DateTime disableNow = DateTime.Now;
                    // RepeatAutoEnable receives the time picked in the dialog. The wake guard is
                    // re-evaluated before saving so sleep and wake handling matches the new state.
                    scheduler.RepeatAutoEnable(found.Id, restartDays.ReenableTime, disableNow);
                    wakeGuard.Reevaluate(disableNow, true);
                    SaveSettings();
                    RefreshMainView(disableNow);
                    return;
                }
                DateTime now = DateTime.Now;
                scheduler.RepeatAutoEnable(found.Id, null, now);
                wakeGuard.Reevaluate(now, true);
                SaveSettings();
                RefreshMainView(now);
                return;
            }
            // Reached when enabling, or when the checkbox says off but the schedule is already
            // disabled. Any pending automatic re-enable is cleared in both cases.
            DateTime refreshTime = DateTime.Now;
            found.Enabled = wantEnabled;
            found.AutoEnableAtUtcTicks = 0;
            // Only a schedule that becomes enabled is prepared by the scheduler and allowed to
            // show the mini timer again.
            if (found.Enabled) { miniTimerDismissed = false; scheduler.PrepareSchedule(found, refreshTime); }
            wakeGuard.Reevaluate(refreshTime, true);
            SaveSettings();
            RefreshMainView(refreshTime);
        }
        /// <summary>
        /// Changes the re-enable time of a disabled repeating schedule. It does nothing for
        /// one-time or enabled schedules, which matches the rows where RefreshScheduleList shows
        /// the edit button.
        /// </summary>
        private void EditSchedule(string scheduleId)
        {
            ScheduleEntry found = scheduler.GetSchedule(scheduleId); if (found == null) return; if (found.Repeat == Phase.Initial || found.Enabled) return;
            if (!EnsureUnlocked()) return;
            ScheduleReenableDialog dialog = new ScheduleReenableDialog(this, scheduler, found, true);
            bool? result = dialog.ShowDialog();
            if (result == true) { DateTime now = DateTime.Now; scheduler.RepeatAutoEnable(found.Id, dialog.ReenableTime, now); wakeGuard.Reevaluate(now, true); SaveSettings(); RefreshMainView(now); }
        }

        private void DeleteScheduleById(string scheduleId)
        {
            if (string.IsNullOrEmpty(scheduleId)) return;
            if (!EnsureUnlocked()) return;
            // Scans from the end and removes only the first match found, then stops. Saving and
            // refreshing happen even when no id matched.
            for (int i = scheduler.Settings.Schedules.Count - 1; i >= 0; i--)
            {
                if (scheduler.Settings.Schedules[i].Id == scheduleId) { scheduler.Settings.Schedules.RemoveAt(i); break; }
            }
            SaveSettings();
            RefreshMainView(DateTime.Now);
        }

        private void DeleteMatchingSchedules()
        {
            if (!EnsureUnlocked()) return;
            // Removes every schedule for which IsPermanentlyDisabled returns true, after the
            // unlock check.
            scheduler.Settings.Schedules.RemoveAll(IsPermanentlyDisabled);
            SaveSettings();
            RefreshMainView(DateTime.Now);
        }
        /// <summary>
        /// Returns at once on an empty list, before any unlock prompt or confirmation, and
        /// otherwise clears all schedules only after both succeed.
        /// </summary>
        private void DeleteAllSchedules()
        {
            if (scheduler.Settings.Schedules.Count == 0) return;
            if (!EnsureUnlocked()) return;
            if (!DialogHelper.ShowConfirm(this, "등록된 모든 예약을 삭제할까요?", "전체 삭제 확인", "전체 삭제", true)) return;
            scheduler.Settings.Schedules.Clear();
            SaveSettings();
            RefreshMainView(DateTime.Now);
        }
        /// <summary>
        /// Brings the list panel in line with views. An empty or null list shows the empty-state
        /// box and drops every row.
        /// </summary>
        private void RefreshScheduleList(List<ScheduleCandidate> views)
        {
            if (views == null || views.Count == 0)
            {
                scheduleRows.Clear();
                listItemsPanel.Children.Clear();
                emptyStateBox.Visibility = Visibility.Visible;
                listScrollViewer.Visibility = Visibility.Collapsed;
                return;
            }
            emptyStateBox.Visibility = Visibility.Collapsed;
            listScrollViewer.Visibility = Visibility.Visible;
            // Rows are rebuilt only when the count differs or any position holds a different
            // schedule id. When the same schedules come back in the same order, the existing
            // controls are kept and only updated.
            bool needRebuild = scheduleRows.Count != views.Count;
            if (!needRebuild)
            {
                for (int realign = 0; realign < views.Count; realign++)
                {
                    if (scheduleRows[realign].TaskId != views[realign].Item.Id) { needRebuild = true; break; }
                }
            }
            if (needRebuild)
            {
                scheduleRows.Clear();
                listItemsPanel.Children.Clear();
                for (int build = 0; build < views.Count; build++)
                {
                    ScheduleCandidate added = views[build];
                    PanelItem created = CreateScheduleRow(added);
                    scheduleRows.Add(created);
                    // The name TextBlock's Tag holds the row's outer Border, set in
                    // CreateScheduleRow, so that Border is what goes into the panel.
                    listItemsPanel.Children.Add(created.nameText.Tag as UIElement);
                }
            }
            for (int syncIndex = 0; syncIndex < views.Count; syncIndex++)
            {
                ScheduleCandidate item = views[syncIndex]; PanelItem row = scheduleRows[syncIndex];
                bool enabled = item.Item.Enabled;
                // Display states: enabled, disabled with a pending re-enable (AutoEnableAtUtcTicks
                // above zero), and disabled with none. Each state gets its own dot and text
                // brushes.
                bool hasPendingReenable = !enabled && item.Item.AutoEnableAtUtcTicks > 0;
                bool showReenableButton = !enabled && item.Item.Repeat != Phase.Initial;
                row.statusDot.Fill = enabled ? ControlFactory.AccentBrush : hasPendingReenable ? ControlFactory.AccentLightBrush : ControlFactory.BorderBrush;
                row.nameText.Text = ScheduleFormatter.GetTaskDescription(item.Item);
                row.nameText.Foreground = enabled ? ControlFactory.TextBrush : hasPendingReenable ? ControlFactory.SecondaryTextBrush : ControlFactory.HintTextBrush;
                row.timeText.Text = ScheduleFormatter.GetConditionLabel(item.Item.Condition) + " · " + ScheduleFormatter.GetRepeatLabel(item.Item) + " · " + ScheduleFormatter.GetTriggerLabel(item.Item);
                row.detailPanel.Text = item.StatusText; row.detailPanel.Foreground = (enabled || hasPendingReenable) ? ControlFactory.AccentBrush : ControlFactory.HintTextBrush;
                Visibility desiredReenableVisibility = showReenableButton ? Visibility.Visible : Visibility.Collapsed;
                // Visibility and button content are assigned only when they differ, so rows that
                // have not changed are not touched.
                if (row.editButton.Visibility != desiredReenableVisibility) row.editButton.Visibility = desiredReenableVisibility;
                // A disabled repeating schedule that already has a pending re-enable shows a label
                // for changing it; otherwise it shows the label for setting up a re-enable.
                if (showReenableButton) { string label = hasPendingReenable ? "변경" : "재활성 설정"; if (!string.Equals(row.editButton.Content as string, label, StringComparison.Ordinal)) row.editButton.Content = label; }
                // isSelected remembers the enabled state last pushed to the row, so the toggle's
                // IsChecked is written only when the schedule's own state changes.
                if (row.isSelected != enabled) { row.isSelected = enabled; row.enabledCheck.IsChecked = enabled; }
            }
        }
        /// <summary>
        /// Builds one row card as a six-column grid: status dot, name and meta text (the only
        /// star-sized column), status text, re-enable button, toggle switch and delete button. The
        /// click handlers capture only the schedule id, so each click looks up the current entry
        /// instead of keeping an older copy. The texts and the button label are filled in later by
        /// RefreshScheduleList.
        /// </summary>
        private PanelItem CreateScheduleRow(ScheduleCandidate view)
        {
            string taskId = view.Item.Id;
            Border row = ControlFactory.CreateCard(new Thickness(18, 14, 18, 14)); row.Margin = new Thickness(0, 0, 0, 8);
            Grid grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Ellipse accent = ControlFactory.CreateDot(view.Item.Enabled ? ControlFactory.AccentBrush : ControlFactory.BorderBrush, 6); accent.Margin = new Thickness(0, 0, 12, 0); Grid.SetColumn(accent, 0);
            StackPanel namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            TextBlock name = new TextBlock { FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = ControlFactory.TextBrush, TextTrimming = TextTrimming.CharacterEllipsis, Tag = row }; TextBlock meta = new TextBlock { FontSize = 12, Foreground = ControlFactory.SecondaryTextBrush, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            namePanel.Children.Add(name); namePanel.Children.Add(meta); Grid.SetColumn(namePanel, 1);
            FixedDigitTextBlock freeText = new FixedDigitTextBlock(); freeText.FontSize = 12.5;
            freeText.FontWeight = FontWeights.SemiBold; freeText.Foreground = ControlFactory.AccentBrush; freeText.VerticalAlignment = VerticalAlignment.Center; freeText.Margin = new Thickness(0, 0, 10, 0); Grid.SetColumn(freeText, 2);
            Button reenable = ControlFactory.CreateGhostButton("재활성 설정", 0, 28);
            reenable.FontSize = 11.5;
            reenable.Padding = new Thickness(10, 0, 10, 0);
            reenable.Margin = new Thickness(0, 0, 10, 0);
            reenable.VerticalAlignment = VerticalAlignment.Center;
            reenable.Visibility = Visibility.Collapsed;
            reenable.Click += delegate { EditSchedule(taskId); };
            Grid.SetColumn(reenable, 3);
            CheckBox toggle = ControlFactory.CreateToggleSwitch(view.Item.Enabled);
            toggle.Margin = new Thickness(0, 0, 10, 0);
            toggle.Click += delegate { ToggleScheduleEnabled(taskId, toggle); };
            Grid.SetColumn(toggle, 4);
            Button delete = ControlFactory.CreateChromeButton(ControlFactory.IconPaths.TrashIcon, "예약 삭제", true);
            delete.Width = 32; delete.Height = 32; delete.Click += delegate { DeleteScheduleById(taskId); }; Grid.SetColumn(delete, 5);
            grid.Children.Add(accent); grid.Children.Add(namePanel); grid.Children.Add(freeText); grid.Children.Add(reenable); grid.Children.Add(toggle); grid.Children.Add(delete); row.Child = grid;
            return new PanelItem { TaskId = taskId, isSelected = view.Item.Enabled, statusDot = accent, nameText = name, timeText = meta, detailPanel = freeText, editButton = reenable, enabledCheck = toggle };
        }
        /// <summary>
        /// Copies settings and the saved draft into the controls. isInitializing stays true for the
        /// whole load and is reset in finally, even if a step throws.
        /// </summary>
        private void LoadSettingsToUi()
        {
            isInitializing = true;
            try
            {
                AppSettings s = scheduler.Settings;
                // Selects the action whose ComboBoxItem Tag equals the stored draft action. If no
                // item matches, the current selection is left as it is.
                for (int k = 0; k < actionComboBox.Items.Count; k++) { ComboBoxItem item = actionComboBox.Items[k] as ComboBoxItem; if (item != null && item.Tag is PowerAction && (PowerAction)item.Tag == s.DraftTask) { actionComboBox.SelectedIndex = k; break; } }
                RefreshActionToggles(); targetTextBox.Text = s.DraftTaskParam ?? string.Empty; argumentsBox.Text = s.DraftTaskArgs ?? string.Empty;
                delayHoursBox.Text = s.DraftCountdownHours.ToString(); delayMinutesBox.Text = s.DraftCountdownMinutes.ToString(); delaySecondsBox.Text = s.DraftCountdownSeconds.ToString();
                // Converts the stored 24-hour value back to the picker. For example, 0 becomes 12
                // AM, 12 becomes 12 PM and 15 becomes 3 PM.
                bool pmInit = s.DraftSpecificHour24 >= 12; int hour12Init = s.DraftSpecificHour24 % 12; if (hour12Init == 0) hour12Init = 12;
                SetClockMode(pmInit);
                clockHourBox.Text = hour12Init.ToString("D2"); clockMinuteBox.Text = s.DraftSpecificMinute.ToString("D2"); timeSecondBox.Text = s.DraftSpecificSecond.ToString("D2");
                idleHourBox.Text = s.DraftIdleHours.ToString(); idleMinuteBox.Text = s.DraftIdleMinutes.ToString();
                usageHourBox.Text = s.DraftUsageHours.ToString(); usageMinuteBox.Text = s.DraftUsageMinutes.ToString();
                ShowPanel(s.DraftCondition); UpdateArgumentFields(); UpdateScheduleStatus(); runAtStartupCheck.IsChecked = s.RunAtWindowsStartup; showMainAtStartupCheck.IsChecked = s.ShowMainWindowAtStartup; applyDefaultSoundCheck.IsChecked = s.ApplyDefaultSoundOnStartup; PopulateHotkeyCombo(); SelectHotkey(s.DefaultSoundHotkeyKey);
                if (audioRouteHotKeysCheck != null) audioRouteHotKeysCheck.IsChecked = s.UseAudioRouteHotKeys;
                if (autoApplyOutputCheck != null) autoApplyOutputCheck.IsChecked = s.ApplyAudioRouteOnStartup;
                if (toggleSplitOnRepeatCheck != null) toggleSplitOnRepeatCheck.IsChecked = s.ToggleSplitOnRepeatRouteHotKey;
                SelectRouteToggle((int)s.DesiredAudioRouteMode);
                UpdateAudioRouteText();
                // A null stored list falls back to the built-in default list of process names, the
                // same default SaveSettingsFromUi writes when the box is left blank.
                if (gameListTextBox != null) gameListTextBox.Text = s.SplitHeadsetProcessNames ?? "WardogsClient-Win64-Shipping.exe;TslGame.exe;ExecPubg.exe;Discord.exe;VALORANT-Win64-Shipping.exe;cs2.exe;Overwatch.exe;r5apex.exe;r5apex_dx12.exe;DeltaForceClient-Win64-Shipping.exe;EscapeFromTarkov.exe;cod.exe;RainbowSix.exe;Discovery.exe;Battlefield6.exe;bf2042.exe;HaloInfinite.exe;ShooterGame.exe";
                preExecutionAlertCheck.IsChecked = s.UsePreExecutionAlert;
                confirmDialogCheck.IsChecked = s.ConfirmBeforeShutdownOrRestart;
                confirmTimeoutBox.Text = s.ConfirmTimeoutSeconds.ToString();
                preventIdleSleepCheck.IsChecked = s.PreventSleepWhileScheduled;
                wakeFromSleepCheck.IsChecked = s.WakeFromSleepToExecute;
                mediaExcludeCheck.IsChecked = s.NotIdleDuringSystemRequired;
                forceKillModeCombo.SelectedIndex = (int)s.ForceMode;
                alarmSoundCombo.SelectedIndex = (int)s.SoundMode;
                customSoundPathBox.Text = s.CustomSoundFilePath ?? string.Empty;
                // The custom sound path box is shown only when the sound mode is Status.Inactive.
                customSoundBorder.Visibility = s.SoundMode == Status.Inactive ? Visibility.Visible : Visibility.Collapsed;
                toastCheck.IsChecked = s.UseRemainingTimeToast;
                toastTransparentCheck.IsChecked = s.TranslucentToast;
                autoShowMiniTimerBox.IsChecked = s.AlwaysShowMiniTimerWhenActive;
                showSoundInMiniTimerBox.IsChecked = s.ShowSoundPresetsOnMiniTimer;
                allTaskbarsCheck.IsChecked = s.ShowSystemTrayOnAllTaskbars;
                timerWindowDefaultCheck.IsChecked = s.UseTimerWindowAsDefault;
                globalHotkeyBox.IsChecked = s.UseGlobalHotKey;
                clockModeChip.IsChecked = s.UseClockMode;
                alwaysOnTopChip.IsChecked = s.TimerAlwaysOnTop;
                dayOfWeekChip.IsChecked = s.ShowDayOfWeek;
                secondsChip.IsChecked = s.ShowSeconds;
                fontComboBox.SelectedItem = "나눔스퀘어 네오 CT";
                // The font is selected by a fixed family name. If the combo box has no such item,
                // the first item is used instead.
                if (fontComboBox.SelectedIndex < 0 && fontComboBox.Items.Count > 0) fontComboBox.SelectedIndex = 0;
                fontSizeComboBox.SelectedItem = s.ClockFontSize;
                // If the stored font size is not among the items, 24 is selected instead.
                if (fontSizeComboBox.SelectedIndex < 0) fontSizeComboBox.SelectedItem = 24;
                ApplyTimerTheme(s.TimerThemeIndex, false);
                opacitySlider.Value = s.WindowOpacityPercent;
                opacityValueText.Text = string.Format("{0}%", s.WindowOpacityPercent);
            }
            finally { isInitializing = false; }
        }

        /// <summary>
        /// Writes the general settings controls back to settings, then applies the results: startup
        /// registration, hotkeys, wake guard re-evaluation, saving and a view refresh. The order
        /// matters because each of these reads the values just written.
        /// </summary>
        private void SaveSettingsFromUi()
        {
            AppSettings s = scheduler.Settings;
            s.RunAtWindowsStartup = runAtStartupCheck.IsChecked == true;
            s.ShowMainWindowAtStartup = showMainAtStartupCheck.IsChecked == true;
            s.ApplyDefaultSoundOnStartup = applyDefaultSoundCheck.IsChecked == true;
            s.DefaultSoundHotkeyKey = GetSelectedHotkey();
            if (audioRouteHotKeysCheck != null) s.UseAudioRouteHotKeys = audioRouteHotKeysCheck.IsChecked == true;
            if (autoApplyOutputCheck != null) s.ApplyAudioRouteOnStartup = autoApplyOutputCheck.IsChecked == true;
            if (toggleSplitOnRepeatCheck != null) s.ToggleSplitOnRepeatRouteHotKey = toggleSplitOnRepeatCheck.IsChecked == true;
            if (gameListTextBox != null)
            {
                string splitText = (gameListTextBox.Text ?? string.Empty).Trim();
                // A blank game list is replaced by the built-in default list, so the stored value
                // is never empty.
                s.SplitHeadsetProcessNames = string.IsNullOrEmpty(splitText) ? "WardogsClient-Win64-Shipping.exe;TslGame.exe;ExecPubg.exe;Discord.exe;VALORANT-Win64-Shipping.exe;cs2.exe;Overwatch.exe;r5apex.exe;r5apex_dx12.exe;DeltaForceClient-Win64-Shipping.exe;EscapeFromTarkov.exe;cod.exe;RainbowSix.exe;Discovery.exe;Battlefield6.exe;bf2042.exe;HaloInfinite.exe;ShooterGame.exe" : splitText;
            }
            s.UsePreExecutionAlert = preExecutionAlertCheck.IsChecked == true;
            s.ConfirmBeforeShutdownOrRestart = confirmDialogCheck.IsChecked == true;
            // The timeout is read with 3 and 600 as bounds and 15 as the last argument.
            s.ConfirmTimeoutSeconds = ControlFactory.ReadIntOrDefault(confirmTimeoutBox, 3, 600, 15);
            // Turning off the pre-execution alert also closes a quick-task window that is still
            // open.
            if (!s.UsePreExecutionAlert && quickTaskWindow != null && !quickTaskWindow.IsClosed) CloseQuickTask();
            s.PreventSleepWhileScheduled = preventIdleSleepCheck.IsChecked == true;
            s.WakeFromSleepToExecute = wakeFromSleepCheck.IsChecked == true;
            s.NotIdleDuringSystemRequired = mediaExcludeCheck.IsChecked == true;
            int forceIndex = forceKillModeCombo.SelectedIndex;
            // Only indexes 0 to 2 are cast to the enum. With no selection (-1) or any other index,
            // the stored mode stays unchanged, and the same applies to the sound mode below.
            if (forceIndex >= 0 && forceIndex <= 2) s.ForceMode = (Mode)forceIndex;
            int soundIndex = alarmSoundCombo.SelectedIndex;
            if (soundIndex >= 0 && soundIndex <= 2) s.SoundMode = (Status)soundIndex;
            s.CustomSoundFilePath = (customSoundPathBox.Text ?? string.Empty).Trim();
            s.UseRemainingTimeToast = toastCheck.IsChecked == true;
            s.TranslucentToast = toastTransparentCheck.IsChecked == true;
            AutoStartManager.SetStartupEnabled(s.RunAtWindowsStartup);
            RegisterHotKeys();
            wakeGuard.Reevaluate(DateTime.Now, true);
            SaveSettings();
            RefreshMainView(DateTime.Now);
        }

        /// <summary>
        /// Writes the mini-timer and clock options back to settings and applies them to the tray
        /// icon, hotkeys and mini timer. It compares the old and new always-show setting so that it
        /// acts only when that setting changes.
        /// </summary>
        private void SaveClockSettings()
        {
            AppSettings s = scheduler.Settings;
            bool previousAlwaysShow = s.AlwaysShowMiniTimerWhenActive;
            s.AlwaysShowMiniTimerWhenActive = autoShowMiniTimerBox.IsChecked == true;
            s.ShowSoundPresetsOnMiniTimer = showSoundInMiniTimerBox.IsChecked == true;
            s.ShowSystemTrayOnAllTaskbars = allTaskbarsCheck.IsChecked == true;
            trayIcon.SetVisibilityMode(s.ShowSystemTrayOnAllTaskbars);
            s.UseTimerWindowAsDefault = timerWindowDefaultCheck.IsChecked == true;
            s.UseGlobalHotKey = globalHotkeyBox.IsChecked == true;
            s.UseClockMode = clockModeChip.IsChecked == true;
            s.TimerAlwaysOnTop = alwaysOnTopChip.IsChecked == true;
            s.ShowDayOfWeek = dayOfWeekChip.IsChecked == true;
            s.ShowSeconds = secondsChip.IsChecked == true;
            // The font family is always stored as the same fixed name, whatever the font combo box
            // shows.
            s.ClockFontFamily = "나눔스퀘어 네오 CT";
            // The font size is stored only when the selected item is a boxed int. Otherwise the
            // previous size is kept.
            if (fontSizeComboBox.SelectedItem is int) s.ClockFontSize = (int)fontSizeComboBox.SelectedItem;
            s.WindowOpacityPercent = (int)Math.Round(opacitySlider.Value);
            RegisterHotKeys();
            miniTimer.ApplyAppearance();
            DateTime now = DateTime.Now;
            // Turning always-show on clears any earlier dismissal and re-evaluates visibility
            // using the number of enabled schedules.
            if (!previousAlwaysShow && s.AlwaysShowMiniTimerWhenActive) { miniTimerDismissed = false; UpdateMiniTimerVisibility(CountEnabledSchedules()); }
            else if (previousAlwaysShow && !s.AlwaysShowMiniTimerWhenActive && miniTimerAutoShown && !miniTimerOpenedWithoutSchedules && !s.UseTimerWindowAsDefault)
            {
                // Turning always-show off hides the timer only if it was shown automatically, was
                // not opened without schedules, and is not the default window. A timer the user
                // opened stays visible.
                miniTimerAutoShown = false;
                if (miniTimer.IsVisible) miniTimer.Hide();
            }
            miniTimer.UpdateDisplay(now);
            RefreshClockDisplay(now);
            SaveSettings();
        }}
