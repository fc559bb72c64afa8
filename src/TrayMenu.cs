using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// 트레이 아이콘 오른쪽 클릭 메뉴입니다.
/// </summary>
public class TrayMenu : ContextMenuStrip
{
    private static readonly string[] PageNames = new string[] { "빠른 예약", "예약 목록", "사용 현황", "실행 옵션", "화면 · 타이머" };

    private readonly SchedulerEngine engine;
    private readonly ToolStripMenuItem headerItem;
    private readonly ToolStripMenuItem splitItem;
    private readonly ToolStripMenuItem joinItem;
    private readonly ToolStripMenuItem mergeItem;
    private readonly ToolStripMenuItem trayOnAllItem;
    private readonly ToolStripMenuItem lockItem;

    public Action OpenRequested { get; set; }
    public Action<int> ViewRequested { get; set; }
    public Action MiniTimerRequested { get; set; }
    public Action<SplitMode> AudioModeRequested { get; set; }
    public Action DevicePickRequested { get; set; }
    public Action WebsiteRequested { get; set; }
    public Action TrayOnAllToggled { get; set; }
    public Action PasswordToggled { get; set; }
    public Action<PowerAction> PowerActionRequested { get; set; }
    public Action ExitRequested { get; set; }

    public TrayMenu(SchedulerEngine engine)
    {
        this.engine = engine;
        Font regular = ControlFactory.CreateFont(9.25f, FontStyle.Regular);
        Font bold = ControlFactory.CreateFont(9.25f, FontStyle.Bold);
        Font = regular;

        headerItem = new ToolStripMenuItem("대기 중인 예약 없음") { Enabled = false, Font = bold };
        Items.Add(headerItem);
        Items.Add(new ToolStripSeparator());

        ToolStripMenuItem openItem = AddItem("열기", delegate { Raise(OpenRequested); });
        openItem.Font = bold;
        for (int i = 0; i < PageNames.Length; i++)
        {
            int page = i;
            AddItem(PageNames[i], delegate { if (ViewRequested != null) ViewRequested(page); });
        }
        AddItem("미니 타이머", delegate { Raise(MiniTimerRequested); });
        Items.Add(new ToolStripSeparator());

        splitItem = AddItem("출력 분리 · 스피커 + 게임 헤드셋  (Ctrl+Alt+6)", delegate { RaiseRoute(SplitMode.Split); });
        joinItem = AddItem("출력 통합 · 전체 헤드셋  (Ctrl+Alt+7)", delegate { RaiseRoute(SplitMode.Join); });
        mergeItem = AddItem("출력 통합 · 전체 스피커·게임 포함  (Ctrl+Alt+8)", delegate { RaiseRoute(SplitMode.Merge); });
        AddItem("스피커 · 헤드셋 장치 선택", delegate { Raise(DevicePickRequested); });
        Items.Add(new ToolStripSeparator());

        AddItem("공식 사이트 · 후원 안내", delegate { Raise(WebsiteRequested); });
        trayOnAllItem = AddItem("모든 작업 표시줄에 트레이 아이콘 표시", delegate { Raise(TrayOnAllToggled); });
        lockItem = AddItem("잠금 설정", delegate { Raise(PasswordToggled); });
        Items.Add(new ToolStripSeparator());

        AddItem(ScheduleFormatter.GetTaskLabel(PowerAction.Shutdown), delegate { RaisePower(PowerAction.Shutdown); });
        AddItem(ScheduleFormatter.GetTaskLabel(PowerAction.Restart), delegate { RaisePower(PowerAction.Restart); });
        AddItem(ScheduleFormatter.GetTaskLabel(PowerAction.Sleep), delegate { RaisePower(PowerAction.Sleep); });
        Items.Add(new ToolStripSeparator());
        AddItem("프로그램 끝내기", delegate { Raise(ExitRequested); });

        Opening += delegate { RefreshItems(); };
    }

    private ToolStripMenuItem AddItem(string text, EventHandler onClick)
    {
        ToolStripMenuItem item = new ToolStripMenuItem(text);
        item.Click += onClick;
        Items.Add(item);
        return item;
    }

    private static void Raise(Action action)
    {
        if (action != null) action();
    }

    private void RaiseRoute(SplitMode mode)
    {
        if (AudioModeRequested != null) AudioModeRequested(mode);
    }

    private void RaisePower(PowerAction action)
    {
        if (PowerActionRequested != null) PowerActionRequested(action);
    }

    private void RefreshItems()
    {
        AppSettings settings = engine.Settings;
        trayOnAllItem.Checked = settings.ShowSystemTrayOnAllTaskbars;
        lockItem.Text = settings.IsPasswordLocked ? "잠금 해제" : "잠금 설정";
        bool hasMr4 = settings.SpeakerDeviceKeyword != null && settings.SpeakerDeviceKeyword.IndexOf("MR4", StringComparison.OrdinalIgnoreCase) >= 0;
        splitItem.Text = hasMr4 ? "출력 분리 · MR4 + 게임 헤드셋  (Ctrl+Alt+6)" : "출력 분리 · 스피커 + 게임 헤드셋  (Ctrl+Alt+6)";
        CacheKey route = AudioRouteResolver.Resolve(settings, true);
        bool known = route.DevicesFound && !route.ModeUnconfirmed;
        splitItem.Visible = joinItem.Visible = mergeItem.Visible = route.DevicesFound;
        splitItem.Checked = known && route.Mode == SplitMode.Split;
        joinItem.Checked = known && route.Mode == SplitMode.Join;
        mergeItem.Checked = known && route.Mode == SplitMode.Merge;
        UpdateTrayText(DateTime.Now);
    }

    public void UpdateTrayText(DateTime now)
    {
        ScheduleCandidate next = engine.GetNextSchedule(now);
        string text = next != null && next.Item != null
            ? ScheduleFormatter.GetTaskLabel(next.Item.Task) + " · " + ScheduleFormatter.FormatClock(next.RemainingSeconds, true)
            : "대기 중인 예약 없음";
        if (headerItem.Text != text) headerItem.Text = text;
    }
}
