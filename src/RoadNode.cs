/*
 * Marks a child transform as a road node and holds its shape values, which Road copies into
 * vertebrae and blends between nodes.
 */
using UnityEngine;

[ExecuteInEditMode()]
public class RoadNode : MonoBehaviour {
    [HideInInspector]
    public Road owner;

    [System.Serializable]
    public class NodeProperties {
        public float offset;
        [Range(0, 1)] public float leftAlpha;
        [Range(1, 0)] public float rightAlpha;
        public float widthScale;

        public NodeProperties() {
            offset = 0;

            // Alphas of 0 give full opacity across the whole width.
            leftAlpha = 0;
            rightAlpha = 0;
            widthScale = 1;
        }

        public NodeProperties(NodeProperties np) {
            offset = np.offset;
            leftAlpha = np.leftAlpha;
            rightAlpha = np.rightAlpha;
            widthScale = np.widthScale;
        }
    }

    public NodeProperties nodeProperties = new NodeProperties();
}
