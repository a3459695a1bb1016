// Stand-in for the game's player and interface parts: the player's needs and the wrist menu (the Tab panel with its
// tab buttons), the trading book, notifications (recorded and written to the console), the interface sounds, the
// player's references, mouse look, the held item's control text and the start menu.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerNeeds : MonoBehaviour
{
    public static PlayerNeeds instance;

    public static float food;
    public static float water;
    public static float vitamins;
    public static float protein;
    public static float alcohol;

    // Seconds before the next bite or sip.
    public float eatCooldown;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (eatCooldown > 0f)
        {
            eatCooldown = Mathf.Max(0f, eatCooldown - Time.deltaTime);
        }
    }
}

// The wrist menu: opened and closed with Tab; its tab buttons stand in a row on its panel.
public class PlayerNeedsUI : MonoBehaviour
{
    public static PlayerNeedsUI instance;

    public GameObject ui;
    public bool uiOpen;
    public int feedbacks;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (uiOpen)
            {
                CloseNeedsUI();
            }
            else
            {
                OpenNeedsUI();
            }
        }
    }

    // The needs bars flash after eating or drinking.
    public void ShowFeedback()
    {
        feedbacks++;
    }

    public void OpenNeedsUI()
    {
        uiOpen = true;
        if (ui != null)
        {
            ui.SetActive(true);
        }
    }

    public void CloseNeedsUI()
    {
        uiOpen = false;
        if (ui != null)
        {
            ui.SetActive(false);
        }
    }
}

// The trading book. Its page (ui) holds the goods list, the texts and the buttons.
public class EconomyUI : MonoBehaviour
{
    public static EconomyUI instance;

    public bool uiActive;

    public GameObject ui;
    public Material[] buttonMaterials;
    public EconomyUIButton[] goodsListButtons;
    public TextMesh textGoodName;
    public TextMesh textIslandNames;
    public TextMesh textPageNumber;
    public TextMesh textCurrency;
    public EconomyUIButton buyButton;
    public EconomyUIButton sellButton;
    public EconomyUIButton requestReceiptButton;
    public Transform islandHighlightBar;

    private int _page;

    private void Awake()
    {
        instance = this;
    }

    public void CloseUI()
    {
        uiActive = false;
        ui.SetActive(false);
        MouseLook.ToggleMouseLookAndCursor(true);
    }

    internal void Press(EconomyUIButton button)
    {
        switch (button.buttonFunction)
        {
            case EconomyUIButton.ButtonFunction.pageLeft:
                _page = Mathf.Max(0, _page - 1);
                break;
            case EconomyUIButton.ButtonFunction.pageRight:
                _page++;
                break;
            case EconomyUIButton.ButtonFunction.closeUI:
                CloseUI();
                return;
        }
        if (textPageNumber != null)
        {
            textPageNumber.text = (_page + 1).ToString();
        }
    }
}

public class EconomyUIButton : GoPointerButton
{
    public enum ButtonFunction
    {
        good,
        buy,
        sell,
        requestReceipt,
        pageLeft,
        pageRight,
        closeUI
    }

    public ButtonFunction buttonFunction;
    public TextMesh text;

    public override void OnActivate()
    {
        if (EconomyUI.instance != null)
        {
            EconomyUI.instance.Press(this);
        }
    }
}

// A tab of the wrist menu: lit while its page is shown.
public class GPButtonExtraMenus : GoPointerButton
{
    public enum ExtraMenusType
    {
        Help,
        Log,
        Inventory
    }

    public ExtraMenusType type;
    public Material onMat;
    public Material offMat;

    public override void OnActivate()
    {
        foreach (GPButtonExtraMenus tab in FindObjectsOfType<GPButtonExtraMenus>())
        {
            Renderer r = tab.GetComponent<Renderer>();
            if (r != null)
            {
                r.sharedMaterial = tab == this ? tab.onMat : tab.offMat;
            }
        }
    }
}

// The dock's mooring rope button.
public class GPButtonDockMooring : GoPointerButton
{
    public bool moored;

    public override void OnActivate()
    {
        moored = !moored;
    }
}

// The water in the boat's hull, bailed out with a held vessel.
public class BoatDamageWaterButton : GoPointerButton
{
    public float water;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        if (!(heldItem is ShipItemBottle) && !(heldItem is ShipItemSoup))
        {
            return false;
        }
        water = Mathf.Max(0f, water - 1f);
        return true;
    }
}

public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;

    public List<string> notes = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowNotification(string text, float time)
    {
        notes.Add(text);
        Debug.Log("[note] " + text);
    }
}

public enum UISounds
{
    buttonPress,
    foodPop,
    placeItem,
    stash,
    nailItem,
    openCrate,
    pouring,
    wakeup,
    Heal_Lowfat
}

// Plays nothing: there is no sound here.
public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;

    private void Awake()
    {
        instance = this;
    }

    public void PlayUISound(UISounds sound, float volume, float pitch)
    {
    }

    public void PlayUIClickSound()
    {
    }

    public void PlayLiquidPourSound()
    {
    }

    public void PlayParchmentSound()
    {
    }

    public void PlayOpenSound()
    {
    }

    public void PlayCloseSound()
    {
    }
}

// The player's mouth: what eating and drinking sound from.
public class PlayerMouth : MonoBehaviour
{
    public AudioSource eatAudio;

    public void PlayDrinkSound()
    {
    }
}

public static class Refs
{
    public static CharacterController charController;
    public static PlayerMouth playerMouthCol;
    public static Transform ovrCameraRig;
    public static bool playerControl = true;

    public static void SetPlayerControl(bool on)
    {
        playerControl = on;
    }
}

public static class MouseLook
{
    public static bool on;

    // Mouse look on hides the cursor; off shows it, for a screen to be clicked.
    public static void ToggleMouseLookAndCursor(bool mouseLook)
    {
        on = mouseLook;
        Cursor.visible = !mouseLook;
    }
}

// The words under the crosshair, and the controls for the held item.
public class LookUI : MonoBehaviour
{
    public TextMesh controlsText;
    public GoPointer pointer;

    private void Update()
    {
        PickupableItem held = pointer != null ? pointer.GetHeldItem() : null;
        if (held != null)
        {
            ShowHoldText(held);
        }
        else if (controlsText != null)
        {
            controlsText.text = "";
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHoldText(PickupableItem item)
    {
        if (controlsText == null)
        {
            return;
        }
        controlsText.text = item is ShipItemBottle || item is ShipItemSoup ? "drink"
            : item is ShipItemFood ? "eat"
            : "";
    }
}

// The game's menu, opened with Esc.
public class StartMenu : MonoBehaviour
{
    public bool menuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.F10))
        {
            menuOpen = !menuOpen;
            MouseLook.ToggleMouseLookAndCursor(!menuOpen);
            GameState.inCursorMenu = menuOpen;
        }
    }
}
