/*
 * Unity property attribute that keeps the System.Type given to its constructor in a public field.
 */
using UnityEngine;

public class BitMaskAttribute : PropertyAttribute
{
    public System.Type propType;
    public BitMaskAttribute(System.Type type)
    {
        propType = type;
    }
}
