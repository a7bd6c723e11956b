namespace Sybevel.App.Controls;

/// <summary>What the companion's face shows. Rest is the default; the face poses for Look, Found,
/// None and Angry, and rests for the others.</summary>
public enum FaceMood
{
    Rest,
    None,
    Look,
    Found,
    Angry,
    Sad,
    Mouth,
    Relief,
}
