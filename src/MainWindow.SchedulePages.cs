/*
 * Builds, in code, the WPF element trees for two schedule pages of the main window: a
 * quick-schedule form and a schedule list. Neither method reads or saves schedule data. Each
 * stores the controls it creates in window fields, and the window's other methods use those fields
 * to read input, switch visibility and fill content. The quick-schedule page keeps several
 * parallel arrays on the window: the six chip toggles in actionToggles, and the four
 * condition-mode tabs in conditionButtons, whose panels sit in conditionPanels at the same index.
 * The list page stacks an empty-state card and a list scroll viewer in one grid cell, and only one
 * of them is meant to be visible at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a two-row grid. The star row holds the scrolling form, and the auto row holds a
    /// footer of messages and buttons that stays pinned below the scroll area. Every control field
    /// used by the form handlers is assigned here, so those handlers depend on this method having
    /// run first.
    /// </summary>
    UIElement BuildQuickSchedulePage()
    {
        // Row 0 takes all remaining height for the scroll viewer, and row 1 sizes to the footer,
        // so the footer stays in view however long the form gets.
        var root=new Grid(); root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)}); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var scroll=ControlFactory.CreateScrollViewer();
        var page=new StackPanel{Margin=new Thickness(0,0,4,8)}; page.Children.Add(CreateHeader("빠른 예약","수행할 작업과 실행 시점을 골라 바로 예약을 시작합니다",null));
        var actionCard=ControlFactory.CreateCard(new Thickness(20));
        var actions=new StackPanel(); actions.Children.Add(ControlFactory.CreateHeading("수행할 작업"));
        // Three rows, where the 8-pixel middle row is only a gap between the two rows of chips.
        var grid=new Grid{Margin=new Thickness(0,0,0,12)}; grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(8)}); grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        // Makes five columns: star, 8, star, 8, star. The three content columns share the width
        // equally, with fixed gaps between them.
        for(int c=0;c<3;c++){grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}); if(c<2)grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(8)});}
        var labels=new[]{"시스템 종료","다시 시작","절전 모드","화면 끄기","컴퓨터 잠금","알람 메시지"};
        // Each chip gets its own PresetSelector holding its index. A lambda that captured the
        // for-variable i would see its final value on every click, because a for loop shares one
        // variable across iterations. Row i/3*2 and column i%3*2 skip the gap tracks. For example,
        // i=4 gives row 2 and column 2, the middle of the second row. Only the first chip starts
        // checked.
        for(int i=0;i<6;i++){var selector=new PresetSelector{host=this,presetIndex=i}; var b=CreateChipToggle(labels[i],i==0); b.Click+=selector.OnPresetClicked; Grid.SetRow(b,i/3*2); Grid.SetColumn(b,i%3*2); actionToggles[i]=b; grid.Children.Add(b);}
        actions.Children.Add(grid);
        var footer=new Grid(); footer.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); footer.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(240)}); footer.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        // Plain hint text placed in the auto-width first column, to the left of the combo box.
        var count=new TextBlock{Text="전체 12종 작업",FontSize=12.5,Foreground=ControlFactory.HintTextBrush,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,12,0)}; Grid.SetColumn(count,0);
        // Lists every PowerAction value in enum declaration order and keeps the value itself in
        // Tag, so the choice can be read from the item rather than from the label text.
        // SelectedIndex is set before the SelectionChanged handler is attached, so building the
        // page does not trigger the toggle refresh or the argument update.
        actionComboBox=ControlFactory.CreateComboBox(240,36); foreach(PowerAction a in Enum.GetValues(typeof(PowerAction))){var item=new ComboBoxItem{Content=ScheduleFormatter.GetTaskLabel(a),Tag=a}; actionComboBox.Items.Add(item);} actionComboBox.SelectedIndex=0; actionComboBox.SelectionChanged+=delegate{RefreshActionToggles(); UpdateArgumentFields();};
        Grid.SetColumn(actionComboBox,1); footer.Children.Add(count); footer.Children.Add(actionComboBox); actions.Children.Add(footer);
        // Holds the target and argument inputs and starts collapsed. The process and arguments
        // rows inside it also start collapsed, independently of it.
        argumentBorder=new Border{Background=ControlFactory.HoverBrush,BorderBrush=ControlFactory.DividerBrush,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(16,12,16,12),Margin=new Thickness(0,12,0,0),Visibility=Visibility.Collapsed};
        var typingStack=new StackPanel(); argumentLabel=new TextBlock{FontSize=12.5,Foreground=ControlFactory.SecondaryTextBrush,Margin=new Thickness(0,0,0,8)}; typingStack.Children.Add(argumentLabel);
        processRow=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,8),Visibility=Visibility.Collapsed};
        var processLabel=new TextBlock{Text="실행 중 프로세스",Width=104,VerticalAlignment=VerticalAlignment.Center,FontSize=12.5,Foreground=ControlFactory.SecondaryTextBrush};
        // Copies the chosen process name into the target text box only when the selected item is a
        // string, so a cleared selection or an item of another type leaves the box as it was.
        processComboBox=ControlFactory.CreateComboBox(248,34); processComboBox.Margin=new Thickness(0,0,8,0); processComboBox.SelectionChanged+=delegate{if(processComboBox.SelectedItem is string process) targetTextBox.Text=process;};
        // Rebuilds the running-process list on demand, instead of keeping a snapshot from when the
        // page was built.
        var refreshProcess=ControlFactory.CreateSecondaryButton("새로고침",84,34); refreshProcess.Click+=delegate{PopulateRunningProcesses();};
        processRow.Children.Add(processLabel); processRow.Children.Add(processComboBox); processRow.Children.Add(refreshProcess);
        typingStack.Children.Add(processRow);
        var pathRow=new Grid(); pathRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}); pathRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        // The text box takes the star column and the browse button the auto column, so the path
        // box stretches while the button keeps its 88-pixel width.
        targetTextBox=ControlFactory.CreateTextBox("",34); Grid.SetColumn(targetTextBox,0); browseButton=ControlFactory.CreateSecondaryButton("찾아보기",88,34); browseButton.Margin=new Thickness(8,0,0,0); browseButton.Click+=BrowseTargetFile; Grid.SetColumn(browseButton,1);
        pathRow.Children.Add(targetTextBox); pathRow.Children.Add(browseButton); typingStack.Children.Add(pathRow);
        argumentsRow=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,8,0,0),Visibility=Visibility.Collapsed};
        var argumentsLabel=new TextBlock{Text="실행 인자 (선택)",Width=104,VerticalAlignment=VerticalAlignment.Center,FontSize=12.5,Foreground=ControlFactory.SecondaryTextBrush};
        // A fixed width of 340 is set because a horizontal StackPanel would otherwise size the box
        // to its content.
        argumentsBox=ControlFactory.CreateTextBox("",34); argumentsBox.Width=340;
        argumentsRow.Children.Add(argumentsLabel); argumentsRow.Children.Add(argumentsBox);
        typingStack.Children.Add(argumentsRow);
        argumentBorder.Child=typingStack; actions.Children.Add(argumentBorder);
        actionCard.Child=actions; page.Children.Add(actionCard);

        // The second card is pushed 16 pixels below the action card by its top margin.
        var conditionCard=ControlFactory.CreateCard(new Thickness(20)); conditionCard.Margin=new Thickness(0,16,0,0);
        var stack=new StackPanel(); stack.Children.Add(ControlFactory.CreateHeading("실행 시점 및 조건"));
        var modeTabs=new Border{Background=ControlFactory.HoverBrush,CornerRadius=new CornerRadius(10),Padding=new Thickness(4),Margin=new Thickness(0,0,0,20)};
        // A UniformGrid with four columns gives the four mode tabs equal widths inside the rounded
        // background.
        var tabs=new UniformGrid{Columns=4};
        var modeNames=new[]{"지정 시간 후","지정 시각","유휴 상태 지속","사용 시간 한도"};
        // Works the same way as the chips: a per-button ConditionButtonHandler carries modeValue.
        // Index i lines up with conditionPanels[i] below, where 0 is the delay timer, 1 is the
        // clock time, 2 is idle and 3 is usage. Tab 0 starts checked, to match the only panel that
        // starts visible.
        for(int i=0;i<4;i++){var handler=new ConditionButtonHandler{host=this,modeValue=i}; var b=CreateSegmentToggle(modeNames[i],i==0); b.Click+=handler.OnModeClicked; conditionButtons[i]=b; tabs.Children.Add(b);}
        modeTabs.Child=tabs; stack.Children.Add(modeTabs);
        var timerPanel=new StackPanel(); var countdownRow=new WrapPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
        // One shared handler is attached to all three delay boxes, so any edit to hours, minutes
        // or seconds recalculates the status. The boxes receive their starting text (0, 30, 0)
        // before the handler is attached, so that initial text does not raise the event.
        delayHoursBox=ControlFactory.CreateCodeTextBox("0",64,40,17); delayMinutesBox=ControlFactory.CreateCodeTextBox("30",64,40,17); delaySecondsBox=ControlFactory.CreateCodeTextBox("0",64,40,17); TextChangedEventHandler changed=delegate{UpdateScheduleStatus();}; delayHoursBox.TextChanged+=changed; delayMinutesBox.TextChanged+=changed; delaySecondsBox.TextChanged+=changed;
        countdownRow.Children.Add(delayHoursBox); countdownRow.Children.Add(CreateLabel("시간")); countdownRow.Children.Add(delayMinutesBox); countdownRow.Children.Add(CreateLabel("분")); countdownRow.Children.Add(delaySecondsBox); countdownRow.Children.Add(CreateLabel("초 뒤에 실행"));
        // A preview text block sits at the end of the countdown row. It starts empty and takes the
        // accent colour.
        delayPreviewText=new TextBlock{FontSize=12.5,Foreground=ControlFactory.AccentBrush,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,6,0,6)}; countdownRow.Children.Add(delayPreviewText); timerPanel.Children.Add(countdownRow);
        // Each preset passes two numbers along with its label, and they follow the label, for
        // example (0,10) for the first and (1,0) for the one-hour preset. This panel becomes
        // conditionPanels[0] and is the only condition panel that starts visible.
        var countdownPresets=new WrapPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,12,0,0)}; countdownPresets.Children.Add(CreateAdjustButton("10분",0,10)); countdownPresets.Children.Add(CreateAdjustButton("30분",0,30)); countdownPresets.Children.Add(CreateAdjustButton("1시간",1,0)); countdownPresets.Children.Add(CreateAdjustButton("2시간",2,0)); countdownPresets.Children.Add(CreateAdjustButton("3시간",3,0)); timerPanel.Children.Add(countdownPresets); conditionPanels[0]=timerPanel; stack.Children.Add(timerPanel);
        var timePanel=new StackPanel{Visibility=Visibility.Collapsed}; var clockRow=new WrapPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
        var meridiemBox=new Border{Background=ControlFactory.HoverBrush,CornerRadius=new CornerRadius(8),Padding=new Thickness(3),Margin=new Thickness(0,0,12,0),Height=40}; var amStack=new StackPanel{Orientation=Orientation.Horizontal};
        // The two meridiem toggles start with the second one checked. Each click calls
        // SetClockMode with its own flag, false or true, instead of relying on the toggle's own
        // checked state.
        amButton=CreateSegmentToggle("오전",false); amButton.Width=52; pmButton=CreateSegmentToggle("오후",true); pmButton.Width=52; amButton.Click+=delegate{SetClockMode(false);}; pmButton.Click+=delegate{SetClockMode(true);};
        // The clock boxes start at hour 11, minute 00, second 00, on the 12-hour face shown by the
        // meridiem toggles.
        amStack.Children.Add(amButton); amStack.Children.Add(pmButton); meridiemBox.Child=amStack; clockHourBox=ControlFactory.CreateCodeTextBox("11",64,40,17); clockMinuteBox=ControlFactory.CreateCodeTextBox("00",64,40,17); timeSecondBox=ControlFactory.CreateCodeTextBox("00",64,40,17);
        clockRow.Children.Add(meridiemBox); clockRow.Children.Add(clockHourBox); clockRow.Children.Add(CreateLabel("시")); clockRow.Children.Add(clockMinuteBox); clockRow.Children.Add(CreateLabel("분")); clockRow.Children.Add(timeSecondBox); clockRow.Children.Add(CreateLabel("초에 실행")); timePanel.Children.Add(clockRow);
        // Each time preset passes a boolean with an hour and minute in 12-hour form. The last
        // preset passes false together with hour 12.
        var timePresets=new WrapPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,12,0,0)}; timePresets.Children.Add(CreateActionButton("오후 06:00",true,6,0)); timePresets.Children.Add(CreateActionButton("오후 10:00",true,10,0)); timePresets.Children.Add(CreateActionButton("오후 11:00",true,11,0)); timePresets.Children.Add(CreateActionButton("자정 12:00",false,12,0)); timePanel.Children.Add(timePresets);
        conditionPanels[1]=timePanel; stack.Children.Add(timePanel);
        // The idle thresholds are given in hours and minutes only, with no seconds box. The
        // defaults are 0 and 30.
        var idlePanel=new StackPanel{Visibility=Visibility.Collapsed}; var idleRow=new WrapPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center}; idleHourBox=ControlFactory.CreateCodeTextBox("0",64,40,17); idleMinuteBox=ControlFactory.CreateCodeTextBox("30",64,40,17); idleRow.Children.Add(idleHourBox); idleRow.Children.Add(CreateLabel("시간")); idleRow.Children.Add(idleMinuteBox); idleRow.Children.Add(CreateLabel("분 이상 마우스와 키보드 입력이 없을 때 실행"));
        // CreateApplyButton receives the target boxes explicitly, so the same helper fills either
        // the idle pair here or the usage pair below.
        idlePanel.Children.Add(idleRow); var idlePresets=new WrapPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,12,0,0)}; idlePresets.Children.Add(CreateApplyButton("15분",idleHourBox,idleMinuteBox,0,15)); idlePresets.Children.Add(CreateApplyButton("30분",idleHourBox,idleMinuteBox,0,30)); idlePresets.Children.Add(CreateApplyButton("1시간",idleHourBox,idleMinuteBox,1,0)); idlePresets.Children.Add(CreateApplyButton("2시간",idleHourBox,idleMinuteBox,2,0)); idlePanel.Children.Add(idlePresets); conditionPanels[2]=idlePanel; stack.Children.Add(idlePanel);
        // The usage limit defaults to 2 hours 0 minutes and becomes conditionPanels[3], collapsed
        // like panels 1 and 2.
        var durationPanel=new StackPanel{Visibility=Visibility.Collapsed}; var usageRow=new WrapPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center}; usageHourBox=ControlFactory.CreateCodeTextBox("2",64,40,17); usageMinuteBox=ControlFactory.CreateCodeTextBox("0",64,40,17); usageRow.Children.Add(usageHourBox); usageRow.Children.Add(CreateLabel("시간")); usageRow.Children.Add(usageMinuteBox); usageRow.Children.Add(CreateLabel("분 이상 오늘 컴퓨터를 사용하면 실행"));
        durationPanel.Children.Add(usageRow); var usagePresets=new WrapPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,12,0,0)}; usagePresets.Children.Add(CreateApplyButton("1시간",usageHourBox,usageMinuteBox,1,0)); usagePresets.Children.Add(CreateApplyButton("2시간",usageHourBox,usageMinuteBox,2,0)); usagePresets.Children.Add(CreateApplyButton("4시간",usageHourBox,usageMinuteBox,4,0)); usagePresets.Children.Add(CreateApplyButton("6시간",usageHourBox,usageMinuteBox,6,0)); durationPanel.Children.Add(usagePresets); conditionPanels[3]=durationPanel; stack.Children.Add(durationPanel);
        stack.Children.Add(ControlFactory.CreateDivider(16,12));
        var dateRow=new Grid(); dateRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}); dateRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); dateRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        var dateText=new StackPanel{VerticalAlignment=VerticalAlignment.Center}; dateText.Children.Add(new TextBlock{Text="특정 날짜에만 실행",FontSize=13,Foreground=ControlFactory.TextBrush}); dateText.Children.Add(new TextBlock{Text="지정한 날짜 당일에만 예약 조건을 평가합니다",FontSize=11.5,Foreground=ControlFactory.HintTextBrush,Margin=new Thickness(0,2,0,0)});
        // The picker defaults to today and stays hidden until the switch is turned on. Turning the
        // switch off only hides the picker, so the date chosen earlier remains in SelectedDate.
        // The switch starts off, which matches the picker starting collapsed.
        Grid.SetColumn(dateText,0); datePicker=ControlFactory.CreateDatePicker(148,34); datePicker.SelectedDate=DateTime.Today; datePicker.Margin=new Thickness(0,0,12,0); datePicker.Visibility=Visibility.Collapsed; Grid.SetColumn(datePicker,1); specificDateCheck=ControlFactory.CreateToggleSwitch(false); specificDateCheck.Checked+=delegate{datePicker.Visibility=Visibility.Visible;}; specificDateCheck.Unchecked+=delegate{datePicker.Visibility=Visibility.Collapsed;}; Grid.SetColumn(specificDateCheck,2);
        dateRow.Children.Add(dateText); dateRow.Children.Add(datePicker); dateRow.Children.Add(specificDateCheck); stack.Children.Add(dateRow);
        // Only the form content goes into the scroll viewer in row 0, and the footer built next is
        // added to row 1 outside it.
        conditionCard.Child=stack; page.Children.Add(conditionCard); scroll.Content=page; Grid.SetRow(scroll,0); root.Children.Add(scroll);

        // The footer has only a top border line, which separates it from the scrolling form.
        // ClearTypeHint.Enabled asks WPF to keep ClearType text rendering inside this subtree.
        var foot=new Border{Background=ControlFactory.PanelAltBrush,BorderBrush=ControlFactory.DividerBrush,BorderThickness=new Thickness(0,1,0,0),Padding=new Thickness(0,14,4,0)}; RenderOptions.SetClearTypeHint(foot,ClearTypeHint.Enabled);
        var footerStack=new StackPanel();
        // Starts collapsed, so the footer shows only the button row until a message is shown.
        messageBorder=new Border{Background=ControlFactory.CardBrush,BorderBrush=ControlFactory.DividerBrush,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(14,10,14,10),Margin=new Thickness(0,0,0,12),Visibility=Visibility.Collapsed}; RenderOptions.SetClearTypeHint(messageBorder,ClearTypeHint.Enabled);
        // The dot is created with the success brush. The text wraps, so long messages grow the
        // footer upward instead of being clipped.
        var messageRow=new StackPanel{Orientation=Orientation.Horizontal}; messageDot=ControlFactory.CreateDot(ControlFactory.SuccessBrush,6); messageDot.Margin=new Thickness(0,0,8,0); messageText=new TextBlock{FontSize=12.5,Foreground=ControlFactory.TextBrush,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap}; messageRow.Children.Add(messageDot); messageRow.Children.Add(messageText); messageBorder.Child=messageRow; footerStack.Children.Add(messageBorder);
        var actionsRow=new Grid(); actionsRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); actionsRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}); actionsRow.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        // The add button always starts a schedule with Phase.Initial and the fixed values 0 and 1,
        // and the repeat button opens the new-schedule dialog instead.
        var schedule=new StackPanel{Orientation=Orientation.Horizontal}; var addButton=ControlFactory.CreatePrimaryButton("예약 추가하기",132,40); addButton.Margin=new Thickness(0,0,8,0); addButton.Click+=delegate{AddSchedule(Phase.Initial,0,1);}; var repeatButton=ControlFactory.CreateSecondaryButton("반복 예약",100,40); repeatButton.Click+=delegate{OpenNewScheduleDialog();}; schedule.Children.Add(addButton); schedule.Children.Add(repeatButton); Grid.SetColumn(schedule,0);
        // The tools go in the auto-width third column and the scheduling buttons in the first, so
        // the star middle column pushes the two groups to opposite edges.
        var tools=new StackPanel{Orientation=Orientation.Horizontal}; var runNow=ControlFactory.CreateSecondaryButton("즉시 실행",96,40); runNow.Margin=new Thickness(0,0,8,0); runNow.Click+=delegate{RunTaskNow();}; var shortcut=ControlFactory.CreateSecondaryButton("바탕화면 바로가기",140,40); shortcut.Click+=delegate{CreateDesktopShortcut();}; tools.Children.Add(runNow); tools.Children.Add(shortcut); Grid.SetColumn(tools,2);
        actionsRow.Children.Add(schedule); actionsRow.Children.Add(tools); footerStack.Children.Add(actionsRow); foot.Child=footerStack; Grid.SetRow(foot,1); root.Children.Add(foot);
        // The status is updated once after all fields have been assigned, because the TextChanged
        // hooks only respond to later edits and would leave the preview empty until the first
        // edit.
        UpdateScheduleStatus(); return root;
    }

    /// <summary>
    /// Returns a header row and a list area. The empty-state card and the list scroll viewer share
    /// the same grid cell, so whichever is visible fills the area.
    /// </summary>
    UIElement BuildScheduleListPage()
    {
        var root=new Grid(); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
        // The cleanup button and the danger-styled delete-all button call their delete routines
        // directly. Any confirmation would have to happen inside those routines.
        var actions=new StackPanel{Orientation=Orientation.Horizontal}; var remove=ControlFactory.CreateSecondaryButton("비활성 항목 정리",120,34); remove.Margin=new Thickness(0,0,8,0); remove.Click+=delegate{DeleteMatchingSchedules();}; var clear=ControlFactory.CreateDangerButton("전체 삭제",92,34); clear.Click+=delegate{DeleteAllSchedules();}; actions.Children.Add(remove); actions.Children.Add(clear);
        var top=CreateHeader("예약 목록","등록된 예약의 대기 상태와 다음 실행 시각을 관리합니다",actions); Grid.SetRow(top,0); root.Children.Add(top);
        // The card is aligned to the top, so it keeps its natural height instead of stretching
        // over the whole list area.
        var listHost=new Grid(); emptyStateBox=ControlFactory.CreateCard(new Thickness(32,48,32,48)); emptyStateBox.VerticalAlignment=VerticalAlignment.Top; var empty=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center};
        // The empty-state button switches to page index 0 by calling SelectPage with true as its
        // second argument.
        var emptyTitle=new TextBlock{Text="등록된 예약 작업이 없습니다",FontSize=15.5,FontWeight=FontWeights.SemiBold,Foreground=ControlFactory.TextBrush,HorizontalAlignment=HorizontalAlignment.Center}; var emptyDesc=new TextBlock{Text="빠른 예약에서 시간이나 유휴 조건을 지정해 첫 예약을 등록해 보세요",FontSize=13,Foreground=ControlFactory.HintTextBrush,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,20)}; var emptyButton=ControlFactory.CreatePrimaryButton("빠른 예약으로 이동",148,36); emptyButton.HorizontalAlignment=HorizontalAlignment.Center; emptyButton.Click+=delegate{SelectPage(0,true);}; empty.Children.Add(emptyTitle); empty.Children.Add(emptyDesc); empty.Children.Add(emptyButton); emptyStateBox.Child=empty;
        // The scroll viewer starts collapsed, so a newly built page shows the empty-state card.
        // Schedule rows are added to listItemsPanel, which is both the scroll viewer's content and
        // a window field.
        listScrollViewer=ControlFactory.CreateScrollViewer(); listScrollViewer.Visibility=Visibility.Collapsed; listItemsPanel=new StackPanel{Margin=new Thickness(0,0,4,0)}; listScrollViewer.Content=listItemsPanel; listHost.Children.Add(emptyStateBox); listHost.Children.Add(listScrollViewer); Grid.SetRow(listHost,1); root.Children.Add(listHost); return root;
    }
}
