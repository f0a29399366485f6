/*
 * Drives the general-selection panel of the main menu, where the player picks one of three
 * generals for the current campaign and unlocks or relocks that general's skills by spending
 * stars. OpenGeneralPanel copies the campaign's slice of the profile's skill flags into
 * campaignSkills, the handlers edit only that copy, and AccectGeneralPanel hands it back to the
 * profile and saves. UpdateGeneralPanel redraws everything from selectedGeneral and
 * campaignSkills, and most handlers call it after changing state. Skill slots map to SkillType
 * values through the field order of the current SkillTree, read by reflection. ClientStart
 * allocates campaignSkills and loads icons, so it has to run before the panel is opened.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine.Serialization;

///////////////////////////////////////////////////////////////////////////////

public class GeneralPanelUI : MonoBehaviourSingleton<GeneralPanelUI>
{
    #region Properties

    ///////////////////////////////////////////////////////////////////////////

    [Serializable]
    public struct GeneralPanel
    {
        public GameObject panel;
        /// <summary>
        /// Indexed by (int)GeneralType; entries for Infantry, Tank and Support are read, and each
        /// needs a Toggle, an Image and an "ImagePushed" child.
        /// </summary>
        public GameObject[] generalButtons;
        public GameObject[] generalBanners;
        public GameObject selectImage;

        /// <summary>
        /// Slot order matches the field order of SkillTree; slots form columns of two, with even
        /// indices in the upper row and odd indices in the lower row.
        /// </summary>
        public Toggle[] skillButtons;
        /// <summary>
        /// Entry i shows the cost of skill slot 4 + i, because slots 0 to 3 are free.
        /// </summary>
        public Text[] skillCostText;

        public Text heroName;
        public Text heroDesc;

        public GameObject toolTip;
        public Text skillName;
        public Text skillDesc;
        public Text stars;

        public Button backButton;
        public Button acceptButton;
        public GameObject tooltipGeneral;
        public GameObject tooltipSkill;
    }

    public GeneralPanel generalPanel;

    /// <summary>
    /// Indexed by (int)SkillType; holds localization keys, not final text.
    /// </summary>
    internal string[] skillsDescriptionArray;

    private GeneralType selectedGeneral;

    /// <summary>
    /// Flat flags for the open campaign, general-major: index = general * maxSkill +
    /// (int)SkillType, and any value above 0 means unlocked.
    /// </summary>
    private int[] campaignSkills;

    /// <summary>
    /// Keyed by sprite name minus its last four characters, which must equal SkillType.ToString()
    /// for UpdateButton to find it.
    /// </summary>
    Dictionary<string, Sprite> skillIcons = new Dictionary<string, Sprite>();
    internal Dictionary<string, Sprite> skillPushedIcons = new Dictionary<string, Sprite>();

    /// <summary>
    /// Indexed by campaign * maxGeneralType + general.
    /// </summary>
    public Sprite[] heroImages;

    /// <summary>
    /// Set by OpenGeneralPanel and cleared by Hide; ClientUpdate does nothing while it is false.
    /// </summary>
    bool isActive;

    private SkillSystemPrototype.SkillTree selectedSkillTree;

    #endregion

    #region C#/Unity Lifecycle

    ///////////////////////////////////////////////////////////////////////////

    internal void ClientStart()
    {
        // Holds one campaign's worth of flags: every general times every skill.
        campaignSkills = new int[MetaGameSingleton<PlayerProfile>.instance.maxSkill * MetaGameSingleton<PlayerProfile>.instance.maxGeneralType];

        AddSprites("UI/MainMenuUI/Skills/skillicons", ref skillIcons);
        AddSprites("UI/MainMenuUI/Skills/skillicons_pushed", ref skillPushedIcons);

        UpdateGeneralPanel();
        // Runs after UpdateGeneralPanel; this is fine because the description array is only read
        // when a skill is hovered.
        InitDesc();
    }

    private void InitDesc()
    {
        SkillSystemPrototype.SkillsDescription skillsDescription = SkillSystemPrototype.instance.skillsDescription;
        // Field i must hold the description key for SkillType value i, and there must be no more
        // fields than SkillType values, or the store below goes out of range.
        FieldInfo[] fInfo = skillsDescription.GetType().GetFields();
        skillsDescriptionArray = new string[Enum.GetValues(typeof(SkillType)).Length];
        for (int i = 0, count = fInfo.Length; i < count; i++)
        {
            skillsDescriptionArray[i] = (string)fInfo[i].GetValue(skillsDescription);
        }
    }

    void AddSprites(string resName, ref Dictionary<string, Sprite> dictionary)
    {
        Sprite[] sprites = Resources.LoadAll<Sprite>(resName);
        for (int i = 0, count = sprites.Length; i < count; i++)
        {
            // A name shorter than four characters makes Substring throw, and two sprites with the
            // same key make Add throw.
            string id = sprites[i].name.Substring(0, sprites[i].name.Length - 4);

            dictionary.Add(id, sprites[i]);
        }
    }

    ////////////////////////////////////////////////////////////////////////////

    #endregion

    #region Public

    public void AccectGeneralPanel()
    {
        // The skills are handed over before Save so that both they and the general are written in
        // one save.
        MetaGameSingleton<PlayerProfile>.instance.SaveSkillsFromGeneralUI(campaignSkills);

        MetaGameSingleton<PlayerProfile>.instance.SetGeneral(selectedGeneral);
        MetaGameSingleton<PlayerProfile>.instance.Save();

        UpdateGeneralPanel();

        MonoBehaviourSingleton<MainMenuUI>.instance.Play();

        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
    }

    public void SelectSkill()
    {
        GameObject button = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        if (button.GetComponent<UnityEngine.EventSystems.EventTrigger>())
        {
            // The last two characters of the button name are the slot number, for example "...07"
            // gives slot 7; non-digits make Parse throw.
            int skill = Int32.Parse(button.name.Substring(button.name.Length - 2));
            SelectSkillEvent(skill);
            MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        }
    }

    public void BackButtonEvent()
    {
        MonoBehaviourSingleton<MissionMenuUI>.instance.SetActive(true);
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
    }

    public void SelectGeneral(int general)
    {
        selectedGeneral = (GeneralType)general;
        UpdateGeneralPanel();

        // With a controller there is no hover, so the first slot is selected and its description
        // shown directly.
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            generalPanel.skillButtons[0].Select();
            PointerEnterSkillEvent(0);
        }

        // Also marks the general tooltip as seen in the profile.
        HideGeneralTip();
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
    }

    internal int GetCurrentAvaliableStars()
    {
        int stars = MetaGameSingleton<PlayerProfile>.instance.GetAvaliableStars();

        // Subtracts the cost of every unlocked slot from the profile's stars. For example, with 10
        // stars and slots 4 and 6 unlocked at tier costs 1 and 2, the result is 7.
        FieldInfo[] fInfo = selectedSkillTree.GetType().GetFields();
        for (int i = 0, count = generalPanel.skillButtons.Length; i < count; i++)
        {
            if (IsSkillAvaliable((SkillType)fInfo[i].GetValue(selectedSkillTree)))
            {
                stars -= GetSkillCost(i);
            }
        }

        return stars;
    }

    public void SelectSkillEvent(int skill)
    {
        FieldInfo[] fInfo = selectedSkillTree.GetType().GetFields();
        SkillType type = (SkillType)fInfo[skill].GetValue(selectedSkillTree);
        // Example: general 1, maxSkill 20 and SkillType value 5 give flag index 25.
        int index = currentSkillOffset + (int)type;
        int itemCost = GetSkillCost(skill);
        if (campaignSkills[index] == 0)
        {
            // no skill available
            if (itemCost <= GetCurrentAvaliableStars())
            {
                campaignSkills[index] = 1;
            }
        }
        else
        {
            // skill avaliable already
            if (itemCost > 0)
            {
                campaignSkills[index] = 0;
            }
        }

        // unselect button
        if (Input.GetMouseButtonUp(0)) // because we need save last selected object for controller and not unselect it after action took place
        {
            MetaGameSingleton<CommonUI>.instance.eventSystem.GetComponent<UnityEngine.EventSystems.EventSystem>().SetSelectedGameObject(null);
        }

        UpdateGeneralPanel();
        HideSkillsTooltips();
    }

    public void PointerEnterSkillEvent(int skill)
    {
        FieldInfo[] fInfo = selectedSkillTree.GetType().GetFields();
        SkillType type = (SkillType)fInfo[skill].GetValue(selectedSkillTree);
        generalPanel.skillName.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(type.ToString());

        string skillDesc = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(skillsDescriptionArray[(int)type]);
        // Description text with format placeholders is filled from the mission's skill parameters.
        if (GameParams.MissionParams.skillParams.ContainsKey(type))
        {
            // add params to description
            skillDesc = String.Format(skillDesc, GameParams.MissionParams.skillParams[type]);
        }
        generalPanel.skillDesc.text = skillDesc;
    }

    public void PointerExitSkill()
    {
        generalPanel.skillName.text = string.Empty;
        generalPanel.skillDesc.text = string.Empty;
    }

    #endregion

    #region UI Events

    public void Hide()
    {
        isActive = false;
        // Persists tooltip flags and counters; the skill choice itself is only saved by
        // AccectGeneralPanel.
        MetaGameSingleton<PlayerProfile>.instance.Save();
    }

    public void OpenGeneralPanel()
    {
        GetComponent<Animator>().Play("FadeIn");
        isActive = true;
        MetaGameSingleton<CommonUI>.instance.currentPanel = generalPanel.panel;
        generalPanel.panel.SetActive(true);

        selectedGeneral = MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral();
        // Example: campaign 2, maxSkill 20 and maxGeneralType 3 give offset 120, so profile
        // entries 120 to 179 are copied.
        int offset = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * MetaGameSingleton<PlayerProfile>.instance.maxSkill * MetaGameSingleton<PlayerProfile>.instance.maxGeneralType;
        for (int i = 0; i < MetaGameSingleton<PlayerProfile>.instance.maxSkill * MetaGameSingleton<PlayerProfile>.instance.maxGeneralType; i++)
        {
            campaignSkills[i] = MetaGameSingleton<PlayerProfile>.instance.skills[offset + i];
        }

        // so it would show glowed icon initially
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            generalPanel.skillButtons[0].Select();
        }

        UpdateGeneralPanel();

        // Delays all tooltips for three seconds after opening.
        startTimer = 3.0f;

        // Lets the stars tooltip show again after an earlier skill click disabled it.
        starsTipDisabled = false;
    }

    private void UpdateButton(Toggle button, SkillType skillType)
    {
        // An empty slot in the tree hides its button, which also drops it from controller
        // navigation.
        if (skillType == SkillType.NoneSkill)
        {
            button.gameObject.SetActive(false);
            return;
        }

        bool avaliable = IsSkillAvaliable(skillType);

        var img = button.gameObject.transform.Find("ImagePushed");
        if (img && avaliable)
        {
            img.gameObject.SetActive(true);
        }
        else if(img)
        {
            img.gameObject.SetActive(false);
        }

        button.isOn = avaliable;
        if (!button.gameObject.activeSelf)
            button.gameObject.SetActive(true);

        try
        {
            // A missing icon key throws KeyNotFoundException, which is only logged so the rest of
            // the panel still updates.
            button.GetComponent<Image>().sprite = skillIcons[skillType.ToString()];
        }
        catch (Exception)
        {
            Debug.Log("Missing skillIcons: " + skillType.ToString());
        }

        try
        {
            // A button without an "ImagePushed" child also ends up in this catch, because img is
            // null.
            img.GetComponent<Image>().sprite = skillPushedIcons[skillType.ToString()];
        }
        catch (Exception)
        {
            Debug.Log("Missing skillPushedIcons: " + skillType.ToString());
        }
    }

    internal void UpdateGeneralPanel()
    {
        // Must come before the reflection below and before currentSkillOffset is used by
        // IsSkillAvaliable.
        SetSkillTree();
        currentSkillOffset = (int)selectedGeneral * MetaGameSingleton<PlayerProfile>.instance.maxSkill;

        generalPanel.generalButtons[(int)GeneralType.Infantry].GetComponent<Toggle>().isOn = selectedGeneral == GeneralType.Infantry;
        generalPanel.generalButtons[(int)GeneralType.Tank].GetComponent<Toggle>().isOn = selectedGeneral == GeneralType.Tank;
        generalPanel.generalButtons[(int)GeneralType.Support].GetComponent<Toggle>().isOn = selectedGeneral == GeneralType.Support;

        generalPanel.generalBanners[(int)GeneralType.Infantry].SetActive(selectedGeneral == GeneralType.Infantry);
        generalPanel.generalBanners[(int)GeneralType.Tank].SetActive(selectedGeneral == GeneralType.Tank);
        generalPanel.generalBanners[(int)GeneralType.Support].SetActive(selectedGeneral == GeneralType.Support);

        // update title
        string generalTextId = MetaGameSingleton<MetaGame>.instance.currentCampagin.ToString() + "_" + selectedGeneral.ToString() + "_";
        generalPanel.heroName.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(generalTextId + "Name");
        generalPanel.heroDesc.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(generalTextId + "Desc");

        // update hero images
        int offset = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * MetaGameSingleton<PlayerProfile>.instance.maxGeneralType;
        // Uses the general saved in the profile, not the one selected on this panel, so the
        // campaign panel changes only after AccectGeneralPanel.
        MonoBehaviourSingleton<CampaignMenuUI>.instance.campaignPanel.selectedHero.sprite = heroImages[offset + (int)MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral()];
        for (int i = 0; i < MetaGameSingleton<PlayerProfile>.instance.maxGeneralType; i++)
        {
            generalPanel.generalButtons[i].GetComponent<Image>().sprite = heroImages[offset + i];
            var imgObj = generalPanel.generalButtons[i].gameObject.transform.Find("ImagePushed").gameObject;
            imgObj.GetComponent<Image>().sprite = heroImages[offset + i];
            if (i == (int)selectedGeneral)
            {
                imgObj.gameObject.SetActive(true);
            }
            else
            {
                imgObj.gameObject.SetActive(false);
            }
            
            
        }
        generalPanel.selectImage.GetComponent<RectTransform>().anchoredPosition = generalPanel.generalButtons[(int) selectedGeneral].GetComponent<RectTransform>().anchoredPosition;

        // update skill tree
        FieldInfo[] fInfo = selectedSkillTree.GetType().GetFields();
        for (int i = 0, count = generalPanel.skillButtons.Length; i < count; i++)
        {
            UpdateButton(generalPanel.skillButtons[i], (SkillType)fInfo[i].GetValue(selectedSkillTree));
        }

        // update costs
        for (int i = 0; i < generalPanel.skillCostText.Length; i++)
        {
            // Entry i belongs to slot 4 + i; for example, i = 0 reads tier1Cost and i = 2 reads
            // tier2Cost.
            int skillCost = GetSkillCost(4 + i);

            if (skillCost == 0)
            {
                // A zero cost hides the whole cost badge, the parent of the text.
                generalPanel.skillCostText[i].transform.parent.gameObject.SetActive(false);
            }
            else
            {
                generalPanel.skillCostText[i].transform.parent.gameObject.SetActive(true);
                generalPanel.skillCostText[i].text = GetSkillCost(4 + i).ToString();
            }
        }

        // setup controller navigation
        SetupNavigationForController();

        //update available stars count
        generalPanel.stars.text = GetCurrentAvaliableStars().ToString();
    }

    Toggle GetLeftButton(int index)
    {
        // Steps by two to stay in the same row, skipping hidden buttons, and returns null when
        // there is none, so navigation does not move.
        for (int i = index - 2; i >= 0; i -= 2)
        {
            if (!generalPanel.skillButtons[i].IsActive())
            {
                continue;
            }

            return generalPanel.skillButtons[i];
        }

        return null;
    }

    Toggle GetRightButton(int index)
    {
        for (int i = index + 2, count = generalPanel.skillButtons.Length; i < count; i += 2)
        {
            if (!generalPanel.skillButtons[i].IsActive())
            {
                continue;
            }

            return generalPanel.skillButtons[i];
        }

        return null;
    }
    Toggle GetUpButton(int index, bool checkSiblings = true)
    {
        // Only lower-row buttons (odd indices) have a button above them.
        if (index % 2 != 1)
            return null;

        Toggle target = null;

        int up = index - 1;
        if (up >= 0 && up < generalPanel.skillButtons.Length)
        {
            // find button up
            if (generalPanel.skillButtons[up].IsActive())
            {
                target = generalPanel.skillButtons[up];
            }
        }

        if (target == null)
        {
            // If the button directly above is hidden, the nearest active one to its left in the
            // upper row is used, then the nearest to its right. For example, from slot 7 with slot
            // 6 hidden, the search tries 4, 2, 0, then 8, 10 and so on.
            target = GetLeftButton(up);
        }

        if (target == null)
        {
            target = GetRightButton(up);
        }

        return target;
    }

    Toggle GetDownButton(int index)
    {
        // Only upper-row buttons (even indices) have a button below them; the fallback mirrors
        // GetUpButton.
        if (index % 2 != 0)
            return null;

        Toggle target = null;

        int down = index + 1;
        if (down >= 0 && down < generalPanel.skillButtons.Length)
        {
            // find button down
            if (generalPanel.skillButtons[down].IsActive())
            {
                target = generalPanel.skillButtons[down];
            }
        }

        if (target == null)
        {
            target = GetLeftButton(down);
        }

        if (target == null)
        {
            target = GetRightButton(down);
        }

        return target;
    }

    private void SetupNavigationForController()
    {
        for (int a = 0, count = generalPanel.skillButtons.Length; a < count; a++)
        {
            UnityEngine.UI.Navigation n = new UnityEngine.UI.Navigation();
            n.mode = Navigation.Mode.Explicit;
            n.selectOnLeft = GetLeftButton(a);
            n.selectOnRight = GetRightButton(a);
            n.selectOnUp = GetUpButton(a);
            n.selectOnDown = GetDownButton(a);
            generalPanel.skillButtons[a].navigation = n;
        }
    }

    /// <summary>
    /// Takes a slot index, not a SkillType. Addon packs 4, 3 and 1 use their own tables, and every
    /// other pack uses the default table.
    /// </summary>
    private int GetSkillCost(int skill)
    {
        SkillSystemPrototype.SkillCostTable skillCostTable = SkillSystemPrototype.instance.skillCosts;

        if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4)
        {
            skillCostTable = SkillSystemPrototype.instance.addon4SkillCosts;
        }
        else if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon3)
        {
            skillCostTable = SkillSystemPrototype.instance.addon3SkillCosts;
        }
        else if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon1)
        {
            skillCostTable = SkillSystemPrototype.instance.addon1SkillCosts;
        }

        switch (skill)
        {
            case 0:
            case 1:
            case 2:
            case 3:
                // The first two columns are free.
                return 0;

            case 4:
            case 5:
                return skillCostTable.tier1Cost;

            case 6:
            case 7:
                return skillCostTable.tier2Cost;

            case 8:
            case 9:
                return skillCostTable.tier3Cost;

            case 10:
            case 11:
                return skillCostTable.tier4Cost;

            case 12:
            case 13:
                return skillCostTable.tier5Cost;

            // Slot 14 and above all cost tier 6.
            default:
                return skillCostTable.tier6Cost;
        }
    }

    private bool IsSkillAvaliable(SkillType skill)
    {
        if (skill == SkillType.NoneSkill)
        {
            return false;
        }

        // Reads the flags of the selected general only, so currentSkillOffset must already match
        // selectedGeneral.
        return campaignSkills[currentSkillOffset + (int)skill] > 0;
    }

    private void SetSkillTree()
    {
        selectedSkillTree = SkillSystemPrototype.instance.GetSkillTree(MetaGameSingleton<MetaGame>.instance.currentCampagin, selectedGeneral);
    }

    #endregion

    #region Tooltip

    /// <summary>
    /// Set to selectedGeneral * maxSkill in UpdateGeneralPanel.
    /// </summary>
    int currentSkillOffset;
    float startTimer;

    bool generalTipVisible;
    float generalTipTimer;
    bool starsTipVisible;

    /// <summary>
    /// Blocks the stars tooltip after a skill click until the panel is reopened or the general
    /// tooltip logic clears it.
    /// </summary>
    bool starsTipDisabled;

    void UpdateTooltips()
    {
        if (startTimer > 0)
        {
            startTimer -= Time.deltaTime;
            return;
        }

        UpdateGeneralTooltips();
        UpdateSkillsTooltips();
    }

    void HideGeneralTip()
    {
        if (generalTipVisible)
        {
            generalPanel.tooltipGeneral.GetComponent<Animator>().Play("FadeOut");
            generalTipVisible = false;
        }

        // Marks the general tooltip as seen in the profile and saves once, so it never fades in
        // again.
        if (!MetaGameSingleton<PlayerProfile>.instance.generalTooltip)
        {
            MetaGameSingleton<PlayerProfile>.instance.generalTooltip = true;
            MetaGameSingleton<PlayerProfile>.instance.Save();
        }
    }

    void UpdateGeneralTooltips()
    {
        // The general tooltip is shown only until it has been seen, and only when there are stars
        // to spend.
        if (MetaGameSingleton<PlayerProfile>.instance.generalTooltip ||
            GetCurrentAvaliableStars() == 0)
        {
            return;
        }

        starsTipDisabled = false;

        if (generalTipVisible)
        {
            generalTipTimer -= Time.deltaTime;

            if (generalTipTimer <= 0f)
            {
                HideGeneralTip();
            }
        }
        else
        {
            generalPanel.tooltipGeneral.GetComponent<Animator>().Play("FadeIn");
            // Shows for 20 seconds of active panel time, then hides itself, which marks it as
            // seen.
            generalTipTimer = 20.0f;
            generalTipVisible = true;
        }
    }

    void HideSkillsTooltips()
    {
        if (starsTipVisible)
        {
            generalPanel.tooltipSkill.GetComponent<Animator>().Play("FadeOut");
            starsTipVisible = false;
        }

        starsTipDisabled = true;
    }

    void UpdateSkillsTooltips()
    {
        if (starsTipDisabled ||
            MetaGameSingleton<PlayerProfile>.instance.starsTooltipCounter == 0)
        {
            return;
        }

        // Appears when at least three stars are unspent; each appearance uses up one of the
        // profile's starsTooltipCounter and is saved, so the tip stops once the counter reaches
        // zero.
        if (GetCurrentAvaliableStars() >= 3)
        {
            if (!starsTipVisible)
            {
                starsTipVisible = true;
                generalPanel.tooltipSkill.GetComponent<Animator>().Play("FadeIn");

                MetaGameSingleton<PlayerProfile>.instance.starsTooltipCounter--;
                MetaGameSingleton<PlayerProfile>.instance.Save();
            }
        }
        else
        {
            HideSkillsTooltips();
        }
    }

    #endregion

    #region Update

    public void ClientUpdate()
    {
        if (!isActive)
        {
            return;
        }

        UpdateTooltips();

        // switch general by pressing the left or right shoulder buttons
        if (Input.GetKeyDown(KeyCode.Joystick1Button4))
        {
            // Cycles through the three generals, wrapping around; for example, general 0 with the
            // left shoulder button becomes 2.
            int general = (int)selectedGeneral - 1;
            if (general < 0)
                general = 2;

            SelectGeneral(general);
        }
        else if (Input.GetKeyDown(KeyCode.Joystick1Button5))
        {
            int general = (int)selectedGeneral + 1;
            if (general > 2)
                general = 0;

            SelectGeneral(general);
        }
    }

    #endregion
}
