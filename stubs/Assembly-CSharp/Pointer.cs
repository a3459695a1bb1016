// Stand-in for the game's pointer: the player's hand, what it points at and what it holds.
//
// The host's part (the game reads the mouse; the example and the tests call these instead):
//   PointAt(button)  - what the player looks at (null: nothing);
//   PressUse()       - the use key pressed once; acted on in the next Update, if MainButtonDown()
//                      still says so after the plug-in's patches;
//   PressAlt()       - the alt key pressed once: the held hammer's OnAltActivate(), or with an empty
//                      hand the pointed crate's OnAltActivate(this);
//   HoldAlt(bool)    - the alt key held: a held pot gets OnAltHeld() every frame;
//   DropItem()       - the held item is set down in front of the player.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GoPointer : MonoBehaviour
{
    public GoPointerButton pointedAtButton;
    // Where a held item sits: a point in front of the camera.
    public Transform pointer;

    private PickupableItem _heldItem;
    private bool _use;
    private bool _alt;
    private bool _altHeld;

    private void Awake()
    {
        if (pointer == null)
        {
            GameObject p = new GameObject("pointer");
            p.transform.SetParent(transform, false);
            p.transform.localPosition = new Vector3(0f, -0.2f, 0.7f);
            pointer = p.transform;
        }
    }

    public PickupableItem GetHeldItem()
    {
        if (_heldItem == null)
        {
            _heldItem = null;
        }
        return _heldItem;
    }

    public GoPointerButton GetPointedAtItem()
    {
        return pointedAtButton != null ? pointedAtButton : null;
    }

    public void PointAt(GoPointerButton button)
    {
        pointedAtButton = button;
    }

    public void PressUse()
    {
        _use = true;
    }

    public void PressAlt()
    {
        _alt = true;
    }

    public void HoldAlt(bool held)
    {
        _altHeld = held;
    }

    /// <summary>True on the frame the use key was pressed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MainButtonDown()
    {
        return _use;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpItem(PickupableItem item)
    {
        if (item == null || GetHeldItem() != null)
        {
            return;
        }
        if (item.held != null && item.held != this)
        {
            item.held.LetGo();
        }
        CookableFood cook = item.GetComponent<CookableFood>();
        if (cook != null && cook.isInTrigger())
        {
            cook.TakeOutOfCooker();
        }
        HangableItem hang = item.GetComponent<HangableItem>();
        if (hang != null)
        {
            hang.currentHook = null;
        }
        ShipItem ship = item as ShipItem;
        if (ship != null)
        {
            foreach (CrateInventory crate in FindObjectsOfType<CrateInventory>())
            {
                if (crate.containedItems.Contains(ship))
                {
                    crate.WithdrawItem(ship);
                }
            }
        }
        _heldItem = item;
        item.held = this;
        Follow();
    }

    /// <summary>The held item is set down where it is held, upright.</summary>
    public void DropItem()
    {
        PickupableItem item = GetHeldItem();
        if (item == null)
        {
            return;
        }
        Follow();
        LetGo();
        if (UISoundPlayer.instance != null)
        {
            UISoundPlayer.instance.PlayUISound(UISounds.placeItem, 1f, 1f);
        }
    }

    // The hand is emptied; the item stays where it was put.
    internal void LetGo()
    {
        if (_heldItem != null && _heldItem.held == this)
        {
            _heldItem.held = null;
        }
        _heldItem = null;
    }

    private void Follow()
    {
        if (_heldItem == null || pointer == null)
        {
            return;
        }
        _heldItem.transform.position = pointer.position;
        _heldItem.transform.rotation = Quaternion.Euler(0f, pointer.rotation.eulerAngles.y, 0f);
    }

    private void Update()
    {
        PickupableItem held = GetHeldItem();
        GoPointerButton pointed = GetPointedAtItem();
        ShipItem pointedItem = pointed as ShipItem;
        ShipItem heldShip = held as ShipItem;
        // As the game does while an item is looked at: its look text, and whether the held item
        // may be used on it.
        if (pointedItem != null)
        {
            pointedItem.UpdateLookText();
        }
        if (heldShip != null && pointed != null)
        {
            heldShip.AllowOnItemClick(pointed);
        }

        bool use = MainButtonDown();
        _use = false;
        if (use)
        {
            Use(held, pointed);
        }
        if (_alt)
        {
            _alt = false;
            ShipItemHammer hammer = GetHeldItem() as ShipItemHammer;
            ShipItemCrate crate = GetPointedAtItem() as ShipItemCrate;
            if (hammer != null)
            {
                hammer.OnAltActivate();
            }
            else if (GetHeldItem() == null && crate != null)
            {
                crate.OnAltActivate(this);
            }
        }
        ShipItemSoup pot = GetHeldItem() as ShipItemSoup;
        if (_altHeld && pot != null)
        {
            pot.OnAltHeld();
        }
    }

    private void Use(PickupableItem held, GoPointerButton pointed)
    {
        if (pointed != null && !pointed.unclickable)
        {
            if (held != null)
            {
                // An item looked at takes the held item only where the held item allows it; a
                // plain button always takes it.
                ShipItem heldShip = held as ShipItem;
                bool allow = !(pointed is PickupableItem) || (heldShip != null && heldShip.AllowOnItemClick(pointed));
                if (allow && pointed.OnItemClick(held))
                {
                    LetGo();
                }
                return;
            }
            PickupableItem item = pointed as PickupableItem;
            ShipItem ship = pointed as ShipItem;
            if (item != null && (ship == null || !ship.nailed))
            {
                PickUpItem(item);
                return;
            }
            pointed.OnActivate(this);
            pointed.OnActivate();
            return;
        }
        // Use with nothing looked at: what is held is eaten, drunk or read.
        if (held is ShipItemFood food)
        {
            food.EatFood();
        }
        else if (held is ShipItemBottle bottle)
        {
            bottle.Drink();
        }
        else if (held is ShipItemSoup pot)
        {
            pot.TryDrinkBottle();
        }
        else if (held is ShipItemScroll scroll)
        {
            scroll.TurnPage();
        }
    }

    private void LateUpdate()
    {
        Follow();
    }
}
