/*
 * An empty MonoBehaviour with no members. Its only effect is that a GameObject can carry it as a
 * component.
 */
using UnityEngine;

public class Ground : MonoBehaviour
{
}
