/*
 * Draws a debug overlay that compares achievement and stat values. OnEnable builds one Achievement
 * per AchievementID index into the local array. Update calls
 * AchievementSystem.instance.DebugFillAchievementUIData about once per second. OnGUI lays out two
 * tables side by side: achievements on the left, with per-row Unlock buttons, and stats on the
 * right. In both tables the "Local" column reads the live AchievementSystem instance, while the
 * "Server" column shows this component's own achievements and stats arrays.
 */
using UnityEngine;
using System.Reflection;

using AchievementID = AchievementSystem.AchievementID;

public class AchievementUI : MetaGameSingleton<AchievementUI>
{
    /// <summary>
    /// Indexes 0 to 60 are cast to AchievementID, so this count must match the achievement IDs in
    /// use. It sizes both the array and the GUI box.
    /// </summary>
    const int achievementCount = 61;
    const int statCount = 36;

    internal AchievementSystem.Achievement[] achievements = new AchievementSystem.Achievement[achievementCount];
    internal int[] stats = new int[statCount];

    /// <summary>
    /// Starting at requestInterval means the first Update with a positive deltaTime already passes
    /// the check, so data is requested at once rather than after one second.
    /// </summary>
    float time = requestInterval;

    const int rowHeight = 20;

    // Gui rect data
    const int spacerMargin = 10;
    const int topMargin = 2;
    const int column1x = 100, column1w = 300;
    const int column2x = 350, column2w = 100;
    const int column3x = 450, column3w = 50;
    const int column4x = 510, column4w = 70;
    const int column5x = 580, column5w = 10;
    const int column6x = 600, column6w = 300;
    const int column7x = 900, column7w = 50;
    const int column8x = 950, column8w = 50;
    protected Steamworks.Callback<Steamworks.UserStatsReceived_t> userStatsReceivedCallback = null;
    const float requestInterval = 1f;

    private void OnEnable()
    {
        for (int i = 0; i < achievementCount; ++i)
            achievements[i] = new AchievementSystem.Achievement((AchievementID)i);
    }

    void Update()
    {
        time += Time.deltaTime;

        // Fires once the accumulated time is strictly greater than one second. The counter then
        // restarts from zero, which drops any excess time.
        if (requestInterval < time)
        {
            AchievementSystem.instance.DebugFillAchievementUIData();
            time = 0;
        }
    }
    void OnGUI()
    {
        // The height covers the header plus every achievement row: (61 + 2) * 20 + 2 * 2 = 1264
        // pixels.
        GUI.Box(new Rect(90, -8, 920, (achievementCount + 2) * rowHeight + 2 * topMargin), string.Empty);
        int verticalPosition = 3;

        // Header
        GUI.Label(new Rect(column1x, verticalPosition, column1w, rowHeight), "Achievement");
        // Label alignment lives on the shared GUI skin, so it stays right-aligned for every later
        // label until it is reset below.
        GUI.skin.label.alignment = TextAnchor.UpperRight;
        GUI.Label(new Rect(column2x, verticalPosition, column2w, rowHeight), "Local");
        GUI.Label(new Rect(column3x, verticalPosition, column3w, rowHeight), "Server");
        // RepeatButton returns true on every frame the button is held, so Reset can run many times
        // during one press.
        if (GUI.RepeatButton(new Rect(column4x, verticalPosition, column4w, rowHeight), "Lock All"))
            AchievementSystem.instance.Reset();

        GUI.skin.label.alignment = TextAnchor.UpperLeft;
        GUI.Label(new Rect(column5x, verticalPosition, column4w, rowHeight), string.Empty);

        // Achievement rows are drawn only once AchievementSystem reports initialized; the stats
        // table below is drawn either way.
        if (AchievementSystem.instance.initialized == true)
        {
            // Achievements
            for (int i = 0; i < achievementCount; i++)
            {
                string achievementName = ((AchievementID)i).ToString();
                // Rows start below the header: i = 0 gives 0 + 20 + 4 = 24, and i = 2 gives 40 +
                // 20 + 4 = 64.
                int verticalOffset = i * rowHeight + rowHeight + 2 * topMargin;

                GUI.Label(new Rect(column1x, verticalOffset, column1w, rowHeight), achievementName);

                GUI.skin.label.alignment = TextAnchor.UpperRight;
                GUI.Label(new Rect(column2x, verticalOffset, column2w, rowHeight), AchievementSystem.instance.achievements[i].achieved.ToString());
                GUI.Label(new Rect(column3x, verticalOffset, column3w, rowHeight), achievements[i].achieved.ToString());

                if (GUI.RepeatButton(new Rect(column4x, verticalOffset, column4w, rowHeight), "Unlock"))
                    AchievementSystem.instance.UnlockAchievement(achievements[i]);

                GUI.skin.label.alignment = TextAnchor.UpperLeft;

                // Separator
                GUI.Label(new Rect(column5x, verticalOffset, column5w, rowHeight), "|");
            }
        }

        // Stats
        GUI.Label(new Rect(column6x, verticalPosition, column6w, rowHeight), "Stat");
        GUI.Label(new Rect(column7x, verticalPosition, column7w, rowHeight), "Local");
        GUI.Label(new Rect(column8x, verticalPosition, column8w, rowHeight), "Server");

        for (int i = 0; i < statCount; i++)
        {
            string statName = ((AchievementSystem.StatsID)i).ToString();
            int verticalOffset = i * rowHeight + rowHeight + 2 * topMargin;
            GUI.Label(new Rect(column6x, verticalOffset, column6w, rowHeight), statName);
            
            // Field name must equal statName
            int localStat = (int)typeof(AchievementSystem).GetField(statName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(AchievementSystem.instance);
            // The local value is read by reflection from a private instance field whose name
            // equals the StatsID name. If no such field exists, GetField returns null and the
            // GetValue call throws.
            GUI.Label(new Rect(column7x, verticalOffset, column7w, rowHeight), GetStatPlatformSpecificStat(localStat.ToString()));
            GUI.Label(new Rect(column8x, verticalOffset, column8w, rowHeight), GetStatPlatformSpecificStat(stats[i].ToString()));
        }
    }

    /// <summary>
    /// Ignores its argument and returns the fixed text "N/A", so neither stat column shows a
    /// number.
    /// </summary>
    private string GetStatPlatformSpecificStat(string oneServerStat)
    {
        return "N/A";
    }
}
