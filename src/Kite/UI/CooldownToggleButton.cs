using UnityEngine;
using UnityEngine.UI;

namespace Kite.UI
{
    /// <summary>
    /// A button that can be held toggled and shows a cooldown: SetCooldown fills cooldownImage by
    /// the given fraction, and a negative value hides it. While not interactable the button shows
    /// transition.disabledSprite.
    /// </summary>
    public class CooldownToggleButton : MonoBehaviour
    {
        public Image image;
        public Image cooldownImage;
        public Sprite normalSprite;
        public Sprite toggledSprite;
        public SpriteState transition;

        private bool interactable = true;
        private bool toggled;

        public bool Interactable
        {
            get { return interactable; }
            set { interactable = value; Refresh(); }
        }

        public bool IsToggled
        {
            get { return toggled; }
            set { toggled = value; Refresh(); }
        }

        public void SetCooldown(float cooldown)
        {
            if (cooldownImage == null) return;
            cooldownImage.gameObject.SetActive(cooldown >= 0f);
            if (cooldown >= 0f) cooldownImage.fillAmount = cooldown;
        }

        private void Refresh()
        {
            Selectable selectable = GetComponent<Selectable>();
            if (selectable != null) selectable.interactable = interactable;
            if (image != null) image.sprite = !interactable ? transition.disabledSprite : toggled ? toggledSprite : normalSprite;
        }
    }
}
