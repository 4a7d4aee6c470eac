// Stand-in for the game (it cannot be had here).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour { }
public class ZDO { }
public class Player : Humanoid { }
public class Humanoid : Character { }
public class Character : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { public class ItemData { } }
public class Inventory { }
public class Fermenter : MonoBehaviour { }
public class InventoryGui : MonoBehaviour { }
public class InventoryElement { }
public class CookingStation : MonoBehaviour { }
public struct ZDOID { }
public class Piece : MonoBehaviour { }
public class ZoneSystem : MonoBehaviour { public struct SectorIndex { } }
public class Switch : MonoBehaviour { }
public class InventoryGrid : MonoBehaviour { }
public interface Interactable { }
public interface Hoverable { }
public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }
public class ZDOMan { }
public class ZNetScene { }
public class ZNetView : MonoBehaviour { }
public class ZNet { }
public class ZRoutedRpc { }
public class ObjectDB { }
public class Localization { }
public static class ZDOVars { }
public static class ZInput { }
public class GameCamera : MonoBehaviour { }
public class Game { }
public class MessageHud { }
