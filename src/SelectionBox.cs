/*
 * Draws the drag-selection rectangle with immediate-mode GUI while GameInput is in Select drag
 * mode: a translucent green fill and four one-pixel yellow border strips spanning from the drag
 * start to the current input position. Start builds the one-pixel textures used as GUIStyle
 * backgrounds, and OnGUI disables the component as soon as the drag mode is anything else.
 */
using System;
using System.Linq;
using UnityEngine;

public class SelectionBox : MonoBehaviourSingleton<SelectionBox>
{
    private Texture2D texture;
    private GUIStyle rectStyle;

    private Texture2D textureBorder;
    private GUIStyle rectBorderStyle;

    internal Rect rect;

	/// <summary>
	/// GUI.Box stretches each one-pixel texture over the whole rect, and Apply uploads the pixel
	/// before it is drawn.
	/// </summary>
	void Start ()
    {
        texture = new Texture2D(1, 1);
        rectStyle = new GUIStyle();

        textureBorder = new Texture2D(1, 1);
        rectBorderStyle = new GUIStyle();

        Color fillColor = new Color(0, 1, 0, 0.2f);
        texture.SetPixel(0, 0, fillColor);
        texture.Apply();

        Color borderColor = new Color(1, 1, 0, 0.8f);
        textureBorder.SetPixel(0, 0, borderColor);
        textureBorder.Apply();

        rectStyle.normal.background = texture;
        rectBorderStyle.normal.background = textureBorder;
    }

    void OnGUI()
    {
        if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Select)
        {
            // The drag start is stored as a terrain point and reprojected on each call, so the box
            // follows the camera.
            Vector3 sPos0 = CameraControl.main.WorldToScreenPoint(MonoBehaviourSingleton<GameInput>.instance.terrainStartPos);
            Vector3 sPos1 = MonoBehaviourSingleton<GameInput>.instance.GetInputPosition();

            float xMin = sPos0.x;
            float xMax = sPos1.x;
            // GUI y runs down from the top while screen y runs up; with a height of 1080, screen y
            // 100 becomes GUI y 980.
            float yMin = Screen.height - sPos0.y;
            float yMax = Screen.height - sPos1.y;
            // Sorting keeps width and height non-negative whatever the direction of the drag.
            Utils.Sort(ref xMin, ref xMax);
            Utils.Sort(ref yMin, ref yMax);

            float width = xMax - xMin;
            float height = yMax - yMin;

            // Fill screen space
            rect = new Rect(xMin, yMin, width, height);
            GUI.Box(rect, GUIContent.none, rectStyle);

            // Draw border
            const float borderThickness = 1.0f;

            // Draw the border top
            rect = new Rect(xMin, yMin, width, borderThickness);
            GUI.Box(rect, GUIContent.none, rectBorderStyle);

            // Draw the border left
            rect = new Rect(xMin, yMin, borderThickness, height);
            GUI.Box(rect, GUIContent.none, rectBorderStyle);

            // Draw the border right
            rect = new Rect(xMin + width, yMin, borderThickness, height);
            GUI.Box(rect, GUIContent.none, rectBorderStyle);

            // Draw the border bottom
            rect = new Rect(xMin, yMin + height, width, borderThickness);
            GUI.Box(rect, GUIContent.none, rectBorderStyle);
        }
        else
        {
            // While disabled, OnGUI stops running until something enables the component again.
            enabled = false;
        }
    }
}
