/*
 * Refreshes one purchase command button and handles a few other in-game UI jobs: starting the
 * match countdown, dropping unselectable units from the selection, and turning a button's flash on
 * or off. ShowButton first checks the unit limit, which can force a cooldown and a red capacity
 * figure. It then calls the two-argument ShowButton overload for visibility and finds the button's
 * slot through GetUIPositions. Each button entry caches its price, cap and prototype, so text and
 * sprites are rewritten only when these change. FlashUIButtonEvent uses the same position lookup
 * to set the flash flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
    /// <summary>
    /// A price of -1 hides the price badge, and queueCount only matters for vehicle and armor
    /// prototypes.
    /// </summary>
    private void ShowButton(CommandButtonType button, UnitPrototype prototype, int queueCount, int passengerCount, int price, float cooldown)
    {
        int cap = 0;
        bool red = false;

		// Paratrooper planes test only their passengers against the unit limit. For example, 6
		// passengers that exceed the limit give cooldown 1 and a cap of 6.
		if(button == CommandButtonType.ParatrooperPlaneButton && !MonoBehaviourSingleton<GameLogic>.instance.ClientCheckAgainstUnitLimit(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, passengerCount)){
			cooldown = 1;
			cap = passengerCount;
			red = true;
		} else if (prototype != null) {
			if (prototype.type == UnitType.Vehicle || prototype.type == UnitType.Armor)
			{
                // Queued units, crew and passengers are tested together, but only crew plus
                // passengers is shown. With queue 2, crew 3 and no passengers, 5 is tested and a
                // failure shows 3. Other unit types keep cap 0, which hides the capacity badge.
                if (!MonoBehaviourSingleton<GameLogic>.instance.ClientCheckAgainstUnitLimit (MonoBehaviourSingleton<GameLogic>.instance.localPlayer, queueCount + prototype.crewNumber + passengerCount)) 
				{
					cooldown = 1;
					cap = prototype.crewNumber + passengerCount;
					red = true;
				}
			}           
        }

        // Ensure button is visible
        ShowButton(button, cooldown);

        // A button with no slot in the position map is still made visible, but its badges and icon
        // are not updated.
        if (!GetUIPositions().ContainsKey(button))
        {
            return;
        }

        int index = GetUIPositions()[button];

        // Price changed?
        if (price == -1)
        {
            buttons[index].priceBack.SetActive(false);
            buttons[index].priceText.enabled = false;
        }
        else
        {
            buttons[index].priceBack.SetActive(true);
            buttons[index].priceText.enabled = true;

            // The price text turns red when the stored price is more than the local player's
            // prestige, and green otherwise.
            if (buttons[index].price > MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().prestige)
            {
                buttons[index].priceText.color = prestigeRed;
            } else
            {
                buttons[index].priceText.color = prestigeGreen;              
            }
            
            if (buttons[index].price != price)
            {
                buttons[index].price = price;
                if (buttons[index].priceText)
                {
                    buttons[index].priceText.text = price.ToString();
                }
            }
        }
        // Capacity changed?
        if (buttons[index].capBack)
        {
            // cap is only set in the branches that also set red, so a visible capacity badge is
            // drawn in prestigeRed.
            if (cap == 0) // No capacity usage, don't show background
            {
                buttons[index].capBack.SetActive(false);
                buttons[index].capText.enabled = false;
            }
            else
            {
                buttons[index].capBack.SetActive(true);
                buttons[index].capText.enabled = true;

                if (red)
                {
                    buttons[index].capText.color = prestigeRed;
                } else
                {
                    buttons[index].capText.color = prestigeGreen;                   
                }

                if (buttons[index].cap != cap)
                {
                    buttons[index].cap = cap;
                    if (buttons[index].capText)
                    {
                        buttons[index].capText.text = cap.ToString();
                    }
                }
            }

        }
        // Button prototype changed?
        if (buttons[index].prototype != prototype)
        {
            buttons[index].prototype = prototype;

            // This step needs a non-null prototype whenever it differs from the stored one. The
            // icon key is the prototype name in lower case.
            string iconName = prototype.name.ToString().ToLower();

            if (MonoBehaviourSingleton<InfoPanelUI>.instance.smallIcons.ContainsKey(iconName))
            {
                buttons[index].image.sprite = MonoBehaviourSingleton<InfoPanelUI>.instance.smallIcons[iconName];
                buttons[index].imageDefault.sprite = MonoBehaviourSingleton<InfoPanelUI>.instance.smallIcons[iconName];
                buttons[index].imagePressed.sprite = MonoBehaviourSingleton<InfoPanelUI>.instance.smallIcons[iconName];
                SpriteState spriteState;
                spriteState = new SpriteState();
                spriteState.highlightedSprite = buyHL;
                spriteState.pressedSprite = buyPushed;
                buttons[index].button.spriteState = spriteState;
            }
            else
            {
                // Only the default image is replaced here; image, imagePressed and the sprite
                // state keep their earlier values.
                buttons[index].imageDefault.sprite = MonoBehaviourSingleton<InfoPanelUI>.instance.missingIcon;
            }

            string goName =  MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(prototype.feedback.localizedName);

            // The label is found through a child object named "Text", and only when the prototype
            // changes.
            buttons[index].button.transform.Find("Text").GetComponent<Text>().text = goName;
        } 

    }


    internal void StartCountDownProcess()
	{
		MonoBehaviourSingleton<GameLogic>.instance.countDownProcessStarted = true;
        // Each call adds a new CountdownTimer component to this game object.
        countdownTimer = gameObject.AddComponent<CountdownTimer>();
        countdownTimer.BeginCountDown(countDownPanel);
	}

    void UpdateUnitSelection()
    {
        // The list is only created when a unit needs removing, so nothing is allocated when every
        // selected unit is still selectable.
        List<Unit> removeUnits = null;

        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
        {
            if(!unit.IsSelectable())
            {
                if (removeUnits == null)
                {
                    removeUnits = new List<Unit>();
                }
                removeUnits.Add(unit);
            }
        }

        // Deselection waits until the enumeration ends, so selectedClientUnits is not touched
        // during the loop.
        if (removeUnits != null)
        {
            foreach(Unit unit in removeUnits)
            {
                unit.isSelected = false;
            }
        }

    }

    internal void FlashUIButtonEvent(CommandButtonType type, bool state)
    {
        if (!GetUIPositions().ContainsKey(type))
        {
            return;
        }

        int index = GetUIPositions()[type];
        buttons[index].flash = state;
        // Turning flash off sets the image alpha back to 1, so a button stopped in mid-flash is
        // not left faded.
        if (!state)
        {
            Image i = buttons[index].image;
            Color c = i.color;
            c.a = 1;
            i.color = c;
        }
    }
}
