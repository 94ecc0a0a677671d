// Stand-in of 7 Days to Die (Assembly-CSharp), not the game: the player's UI (window manager, the "dialog" window
// group and its controllers and views, inventory) and dialogs as dialogs.xml defines them. Nothing is drawn; what
// the player would read is printed with Log.Out.
using System.Collections.Generic;
using System.Linq;

public class LocalPlayerUI
{
    public EntityPlayerLocal entityPlayer;
    public XUi xui = new XUi();
    public GUIWindowManager windowManager = new GUIWindowManager();
    public NGUIWindowManager nguiWindowManager = new NGUIWindowManager();
    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player) => _player.PlayerUI;
    public LocalPlayerUI(EntityPlayerLocal _player)
    {
        entityPlayer = _player;
        xui.playerUI = this;
        windowManager.windows["dialog"] = new XUiC_DialogWindowGroup(xui);
    }
}

public class NGUIWindowManager { }

public class GUIWindowManager
{
    public Dictionary<string, XUiController> windows = new Dictionary<string, XUiController>();
    public bool IsWindowOpen(string _windowName) => windows.TryGetValue(_windowName, out XUiController w) && w.IsOpen;
    public void Open(string _windowName, bool _bModal, bool _bIsNotEscClosable, bool _bCloseAllOpenWindows) { Log.Out("Window " + _windowName); windows[_windowName].OnOpen(); }
    public void CloseIfOpen(string _windowName) { if (IsWindowOpen(_windowName)) windows[_windowName].OnClose(); }
    public void CloseAllOpenWindows() { foreach (string name in windows.Keys.ToList()) CloseIfOpen(name); }
}

public class XUi
{
    public LocalPlayerUI playerUI;
    public XUiM_PlayerInventory PlayerInventory = new XUiM_PlayerInventory();
    public XUiC_CollectedItemList CollectedItemList = new XUiC_CollectedItemList();
    public XUiM_Dialog Dialog = new XUiM_Dialog();
}

public class XUiM_Dialog { public XUiC_DialogWindowGroup DialogWindowGroup; public string ReturnStatement = ""; public EntityNPC Respondent; }

public class XUiM_PlayerInventory
{
    readonly Dictionary<string, int> counts = new Dictionary<string, int>();
    public int GetItemCount(ItemValue _itemValue) => counts.TryGetValue(_itemValue.ItemClass.Name, out int count) ? count : 0;
    public bool AddItem(ItemStack _stack) { counts[_stack.itemValue.ItemClass.Name] = GetItemCount(_stack.itemValue) + _stack.count; return true; }
    public bool HasItem(ItemStack _stack) => GetItemCount(_stack.itemValue) >= _stack.count;
    public void RemoveItem(ItemStack _stack) => counts[_stack.itemValue.ItemClass.Name] = GetItemCount(_stack.itemValue) - _stack.count;
}

public class XUiC_CollectedItemList { public void AddItemStack(ItemStack _stack) => Log.Out($"Collected {_stack.count} {_stack.itemValue.ItemClass.Name}"); }

public class XUiView
{
    public string ID;
    public XUiController Controller;
    public bool IsVisible, ForceHide;
    public virtual void OnOpen() => IsVisible = true;
}

public class XUiController
{
    public XUi xui;
    public XUiController parent;
    public XUiController Parent => parent;
    public List<XUiController> children = new List<XUiController>();
    public XUiView ViewComponent;
    public bool IsOpen;

    // Makes _child this controller's child with its view, as the window's XML would.
    protected T attach<T>(T _child, string _viewId) where T : XUiController
    {
        _child.xui = xui;
        _child.parent = this;
        _child.ViewComponent = new XUiView { ID = _viewId, Controller = _child };
        return _child;
    }

    public virtual void OnOpen()
    {
        IsOpen = true;
        foreach (XUiController child in children) child.OnOpen();
        if (ViewComponent != null && !ViewComponent.IsVisible) ViewComponent.OnOpen();
    }

    public virtual void OnClose()
    {
        IsOpen = false;
        foreach (XUiController child in children) child.OnClose();
        if (ViewComponent != null) ViewComponent.IsVisible = false;
    }

    public bool GetBindingValue(ref string _value, string _bindingName) => GetBindingValueInternal(ref _value, _bindingName);
    protected virtual bool GetBindingValueInternal(ref string value, string bindingName) => false;
}

public class XUiC_MapArea : XUiController { public override void OnOpen() => base.OnOpen(); }

public class XUiC_DialogRespondentName : XUiController
{
    public Dialog CurrentDialog => xui.Dialog.DialogWindowGroup?.CurrentDialog;
    protected override bool GetBindingValueInternal(ref string value, string bindingName)
    {
        if (bindingName != "respondentname") return false;
        value = xui.Dialog.Respondent?.EntityName ?? "";
        return true;
    }
}

public class XUiC_DialogWindowGroup : XUiController
{
    public Dialog CurrentDialog;
    public XUiC_DialogResponseList responseWindow;
    public List<XUiController> traderMap = new List<XUiController>();

    // The respondent's name and the responses open with the group; the trader's map (mapAreaTrader, mapTraderQuests)
    // opens once the responses show.
    public XUiC_DialogWindowGroup(XUi _xui)
    {
        xui = _xui;
        ViewComponent = new XUiView { ID = "dialog", Controller = this };
        children.Add(attach(new XUiC_DialogRespondentName(), "respondentName"));
        children.Add(responseWindow = attach(new XUiC_DialogResponseList(), "responses"));
        traderMap.Add(attach(new XUiC_MapArea(), "mapAreaTrader"));
        traderMap.Add(attach(new XUiController(), "mapTraderQuests"));
    }

    // The dialog of the NPC the player talks to.
    public override void OnOpen()
    {
        base.OnOpen();
        xui.Dialog.DialogWindowGroup = this;
        CurrentDialog = Dialog.DialogList[xui.Dialog.Respondent.DialogID];
        CurrentDialog.CurrentOwner = xui.Dialog.Respondent;
        CurrentDialog.RestartDialog(xui.playerUI.entityPlayer);
        responseWindow.CurrentDialog = CurrentDialog;
    }

    public override void OnClose() { base.OnClose(); foreach (XUiController c in traderMap) c.OnClose(); }
}

public class XUiC_DialogResponseList : XUiController
{
    Dialog dialog;
    public List<BaseResponseEntry> Responses;

    // Shows the current statement and its responses, then the trader's map beside them.
    public Dialog CurrentDialog
    {
        get => dialog;
        set
        {
            dialog = value;
            Log.Out(Localization.Get(dialog.CurrentStatement.Text));
            Responses = dialog.CurrentStatement.GetResponses();
            foreach (BaseResponseEntry entry in Responses) Log.Out("> " + Localization.Get(entry.Response.Text));
            foreach (XUiController c in ((XUiC_DialogWindowGroup)parent).traderMap) c.OnOpen();
        }
    }

    public override void OnOpen() => base.OnOpen();

    // The player picks a response: its actions run for the player.
    public void SelectResponse(int _index)
    {
        foreach (BaseDialogAction action in Responses[_index].Response.Actions) action.PerformAction(xui.playerUI.entityPlayer);
    }
}

public class Dialog
{
    public static Dictionary<string, Dialog> DialogList = new Dictionary<string, Dialog>();
    public string ID, StartStatementID;
    public List<DialogStatement> Statements = new List<DialogStatement>();
    public List<DialogResponse> Responses = new List<DialogResponse>();
    public DialogStatement CurrentStatement;
    public EntityNPC CurrentOwner;
    public Dialog ChildDialog;
    public DialogStatement GetStatement(string _id) => Statements.Find(s => s.ID == _id);
    public void RestartDialog(EntityPlayer _player) { CurrentStatement = GetStatement(StartStatementID); ChildDialog = null; }
}

public class DialogStatement
{
    public string ID, Text;
    public Dialog OwnerDialog;
    public List<BaseResponseEntry> ResponseEntries = new List<BaseResponseEntry>();

    // The entries whose responses' requirements all pass for the primary player.
    public List<BaseResponseEntry> GetResponses()
    {
        EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
        foreach (BaseResponseEntry entry in ResponseEntries) entry.Response = OwnerDialog.Responses.Find(r => r.ID == entry.ID);
        return ResponseEntries.FindAll(e => e.Response.RequirementList.TrueForAll(r => r.CheckRequirement(player)));
    }
}

public class BaseResponseEntry { public string ID; public DialogResponse Response; }

public class DialogResponse
{
    public string ID, Text;
    public List<BaseDialogRequirement> RequirementList = new List<BaseDialogRequirement>();
    public List<BaseDialogAction> Actions = new List<BaseDialogAction>();
}

public class BaseDialogItem { public string ID, Value; }

public class BaseDialogRequirement : BaseDialogItem { public virtual bool CheckRequirement(EntityPlayer player) => true; }

// The stand-in player has every skill.
public class DialogRequirementSkill : BaseDialogRequirement { public override bool CheckRequirement(EntityPlayer player) => true; }

public class BaseDialogAction : BaseDialogItem { public virtual void PerformAction(EntityPlayer player) { } }

public class DialogActionTrader : BaseDialogAction { public override void PerformAction(EntityPlayer player) => Log.Out("Trader " + ID); }
