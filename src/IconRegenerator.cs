/*
 * Rebuilds minimap icon PNGs by tinting overlay textures with palette colours and writing the
 * results into Resources/UI/MinimapIcons under Application.dataPath. Regenerate writes three
 * four-colour-mode starter icons (owned, allied, enemy), then eight team markers and eight
 * nine-colour-mode starter icons. Both Create methods load an overlay and a mask with
 * Resources.Load and build a new RGBA32 texture the size of the mask. They fill it pixel by pixel,
 * blending the chosen palette colour with the overlay according to the overlay's alpha.
 * File.WriteAllBytes replaces any existing file of the same name.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class IconRegenerator
{
    internal void Regenerate(Color[] fourCMColors, Color[] nineCMColors)
    {
        RegenerateStarterFourColorMode(fourCMColors);

        RegenerateTeamMarkers(nineCMColors);

        RegenerateStarterNineColorMode(nineCMColors);

       
    }

    private void RegenerateTeamMarkers(Color[] nineCMColors)
    {
        // Covers enum values 0 to 7. The file suffix is type + 1, so the files are team_marker1 to
        // team_marker8, and nineCMColors needs at least 8 entries.
        for (int type = (int)MPIconType.Starter1; type <= (int)MPIconType.Starter8; type++)
        {
            var encodedData = CreateTeamMarkerIcon((MPIconType)type, nineCMColors, UIColorPalettes.ColorMode.Nine).EncodeToPNG();
            string path = Application.dataPath + "/Resources/UI/MinimapIcons/" + "team_marker" + (type + 1) + ".png";
            File.WriteAllBytes(path, encodedData);
        }
    }

    private void RegenerateStarterFourColorMode(Color[] fourCMColors)
    {
        // CreateStarterIcon's four-colour mode turns these keys into palette indices 0, 1 and 2,
        // so fourCMColors needs at least 3 entries.
        var nameMapping = new Dictionary<MPIconType, string>
        {
            { MPIconType.StarterOwned, "owned" },
            { MPIconType.StarterAllied, "allied" },
            { MPIconType.StarterEnemy, "enemy" },
        };

        foreach(var pair in nameMapping)
        {
            var encodedData = CreateStarterIcon(pair.Key, fourCMColors, UIColorPalettes.ColorMode.Four).EncodeToPNG();
            // The underscore before the name keeps these files apart from the numbered nine-colour
            // files, for example multi_starter_enemy.png next to multi_starter3.png.
            string path = Application.dataPath + "/Resources/UI/MinimapIcons/" + "multi_starter_" + pair.Value + ".png";
            File.WriteAllBytes(path, encodedData);
        }
    }

    private void RegenerateStarterNineColorMode(Color[] nineCMColors)
    {
        for (int type = (int)MPIconType.Starter1; type <= (int)MPIconType.Starter8; type++)
        {
            var encodedData = CreateStarterIcon((MPIconType)type, nineCMColors, UIColorPalettes.ColorMode.Nine).EncodeToPNG();
            string path = Application.dataPath + "/Resources/UI/MinimapIcons/" + "multi_starter" + (type + 1) + ".png";
            File.WriteAllBytes(path, encodedData);
        }

        // Encoding Done 
    }

    private Texture2D CreateStarterIcon(MPIconType iconType, Color[] colors, UIColorPalettes.ColorMode colorMode)
    {
        // Creating Texture 
        Texture2D destinationTexture = Resources.Load<Texture2D>("UI/MinimapIcons/multi_starter_overlay");
        Texture2D maskTexture = Resources.Load<Texture2D>("UI/MinimapIcons/multi_starter_mask");
        // The output takes the mask's size. The overlay is read at the same coordinates, so it is
        // expected to match the mask's dimensions.
        Texture2D blendedTexture = new Texture2D(maskTexture.width, maskTexture.height, TextureFormat.RGBA32, false);
        int colorIndex;
        switch (colorMode)
        {
            case UIColorPalettes.ColorMode.Four:
                // Four-colour mode offsets by StarterOwned (8): StarterAllied (9) picks colors[1].
                colorIndex = (int)iconType - (int)MPIconType.StarterOwned;
                break;
            case UIColorPalettes.ColorMode.Nine:
                // Nine-colour mode uses the enum value directly: Starter3 (2) picks colors[2].
                colorIndex = (int)iconType;
                break;
            default:
                // Any other colour mode throws before any pixel is written.
                throw new System.Exception("No such enum defined");
        }

        var pickedTint = colors[colorIndex];

        for(int i = 0; i < maskTexture.width; i++)
        {
            for (int j = 0; j < maskTexture.height; j++)
            {
                Color destinationPixel = destinationTexture.GetPixel(i, j);
                Color maskPixel = maskTexture.GetPixel(i, j);
                Color destColour;
                // Pixels outside the mask shape come out fully transparent.
                if (0 == maskPixel.a)
                {
                    destColour = new Color(0, 0, 0, 0);
                }
                else
                {
                    // The blend runs from the tint to the overlay colour by the overlay's alpha.
                    // Alpha 0 gives the pure tint, 1 gives the overlay colour, and 0.25 gives 75%
                    // tint and 25% overlay. The alpha is then forced to 1 so the masked area is
                    // opaque.
                    destColour = Color.Lerp(pickedTint, destinationPixel, destinationTexture.GetPixel(i, j).a);
                    destColour.a = 1.0f;
                }

                blendedTexture.SetPixel(i, j, destColour);
            }
        }
        // Creating Texture Done 

        return blendedTexture;
    }
    /// <summary>
    /// Works like CreateStarterIcon but always indexes colours by the raw enum value, and it keeps
    /// overlay pixels outside the mask.
    /// </summary>
    private Texture2D CreateTeamMarkerIcon(MPIconType iconType, Color[] colors, UIColorPalettes.ColorMode colorMode)
    {
        // Creating Texture 
        Texture2D destinationTexture = Resources.Load<Texture2D>("UI/MinimapIcons/team_marker_overlay");
        Texture2D maskTexture = Resources.Load<Texture2D>("UI/MinimapIcons/team_marker_mask");
        Texture2D blendedTexture = new Texture2D(maskTexture.width, maskTexture.height, TextureFormat.RGBA32, false);
        int colorIndex = (int)iconType;

        var pickedTint = colors[colorIndex];

        for (int i = 0; i < maskTexture.width; i++)
        {
            for (int j = 0; j < maskTexture.height; j++)
            {
                Color destinationPixel = destinationTexture.GetPixel(i, j);
                Color maskPixel = maskTexture.GetPixel(i, j);
                Color destColour;
                if (0 == maskPixel.a)
                {
                    // Unlike starter icons, pixels outside the mask copy the overlay unchanged,
                    // alpha included, so overlay detail outside the tinted area survives.
                    destColour = destinationPixel;
                }
                else
                {
                    destColour = Color.Lerp(pickedTint, destinationPixel, destinationTexture.GetPixel(i, j).a);
                    destColour.a = 1.0f;
                }

                blendedTexture.SetPixel(i, j, destColour);
            }
        }
        // Creating Texture Done 

        return blendedTexture;
    }

    /// <summary>
    /// Values 0 to 7 double as nine-colour palette indices and, plus one, as file numbers; values 8
    /// to 10 map to four-colour palette indices 0 to 2.
    /// </summary>
    internal enum MPIconType
    {
        Starter1 = 0,
        Starter2 = 1,
        Starter3 = 2,
        Starter4 = 3,
        Starter5 = 4,
        Starter6 = 5,
        Starter7 = 6,
        Starter8 = 7,

        StarterOwned = 8,
        StarterAllied = 9,
        StarterEnemy = 10,

        Station = 11,

        Zeppelin1 = 12,
        Zeppelin2 = 13,
        Zeppelin3 = 14,
        Zeppelin4 = 15,
        Zeppelin5 = 16,
        Zeppelin6 = 17,
        Zeppelin7 = 18,

        Flag = 19,
    }
}
