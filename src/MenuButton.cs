/*
 * Switches a button's text colour and child image sprite between normal, highlight, pushed and
 * disabled looks in response to pointer and selection events. Awake finds the Text and Image to
 * restyle among its descendants, and caches the Button and its own Image. In controller mode only
 * the text colour changes. While interactable is false, the normal, highlight and pushed looks are
 * ignored until SetInteractable(true).
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class MenuButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, ISelectHandler, IDeselectHandler
{
    public Sprite normalSprite;
    public Sprite highlightSprite;
    public Sprite pushedSprite;
    public Sprite controllerSprite;
    public bool visibleWithController = false;
    
    public List<Transform> transitionTargetsToIgnore;
#pragma warning disable 0414
    Text text;
#pragma warning restore 0414
    public Color normal = new Color32( 140, 140, 140, 255 );
    public Color hl = new Color32( 255, 255, 255, 255 );
    public Color pushed = new Color32( 255, 123, 0, 255 );
    public Color disabledColor = new Color32( 100, 100, 100, 255 );

    internal Image image;
    internal Button button;
    internal Image backgroundImage;
    internal bool interactable = true;

    void Awake()
    {
        // Includes inactive children, skips this object and any ignored transform, and keeps the
        // last Text and last Image found in traversal order.
        foreach ( Transform child in gameObject.GetComponentsInChildren<Transform>( true ) )
        {
            if ( child == gameObject.transform || transitionTargetsToIgnore.Contains( child ) )
            {
                continue;
            }

            Text tChild = child.GetComponent<Text>();
            if ( tChild )
            {
                text = tChild;
            }

            Image imgChild = child.GetComponent<Image>();
            if ( imgChild )
            {
                image = imgChild;
            }
        }

        button = GetComponent<Button>();

        if (image)
        {
            image.sprite = normalSprite;
        }

        backgroundImage = GetComponent<Image>();
    }

    internal void UpdateButton()
    {
        if ( visibleWithController )
        {
            SetNormal();
        }
        else
        {
            // Buttons not marked visibleWithController are hidden in controller mode and shown
            // otherwise.
            gameObject.SetActive( !MonoBehaviourSingleton<Controller>.instance.isControllerMode );
        }
    }

    internal void SetNormal()
    {
        if ( !interactable )
        {
            return;
        }

        if ( text )
        {
            text.color = normal;
        }

        // In controller mode the sprite is left as it is and only the text colour changes.
        if ( MonoBehaviourSingleton<Controller>.instance.isControllerMode )
        {
            return;
        }

        if (image)
        {
            // Turns the image back on, since SetDisabled hides it; highlight and pushed do not.
            image.enabled = true;
            image.sprite = normalSprite;
        }
    }

    internal void SetHightlight()
    {
        if ( !interactable )
        {
            return;
        }

        if ( text )
        {
            text.color = hl;
        }

        if ( MonoBehaviourSingleton<Controller>.instance.isControllerMode )
        {
            return;
        }

        if (image)
        {
            image.sprite = highlightSprite;
        }
    }

    internal void SetInteractable( bool state )
    {
        if ( interactable == state )
        {
            return;
        }
        // Stored before SetNormal is called, so its interactable guard lets the normal look
        // through.
        interactable = state;       

        if ( button )
        {
            button.interactable = state;
        }

        if ( state )
        {
            SetNormal();
        }
        else
        {
            SetDisabled();
        }
    }

    internal void SetPushed()
    {
        if ( !interactable )
        {
            return;
        }

        if ( text )
        {
            text.color = pushed;
        }

        if ( MonoBehaviourSingleton<Controller>.instance.isControllerMode )
        {
            return;
        }

        if (image)
        {
            image.sprite = pushedSprite;
        }
    }

    /// <summary>
    /// Runs without the interactable guard and hides the image instead of changing its sprite.
    /// </summary>
    internal void SetDisabled()
    {
        if ( text )
        {
            text.color = disabledColor;
        }

        if (image)
        {
            image.enabled = false;
        }
    }

    public void OnPointerEnter( PointerEventData eventData )
    {
        SetHightlight();
    }

    public void OnPointerExit( PointerEventData eventData )
    {
        SetNormal();
    }

    public void OnPointerDown( PointerEventData eventData )
    {
        SetPushed();
    }

    public void OnPointerUp( PointerEventData eventData )
    {
        SetNormal();
    }

    public void OnSelect( BaseEventData eventData )
    {
        SetHightlight();
    }

    public void OnDeselect( BaseEventData eventData )
    {
        SetNormal();
    }
}
