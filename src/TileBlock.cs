/*
 * Models one block of a grid puzzle: the grid cells it covers, pairs of linked cells, a numeric
 * value and the gold, anchor, frozen and goop flags. The same class draws the block through a
 * TileNode, whose refCount is shared among copies that keep the same node. The face centre and the
 * four directional extents are cached after the first query; moveBlock recomputes them, and it
 * replaces the tile lists rather than editing them, because copies share those lists. merge builds
 * a new block one value higher. TileBlockDirectionalComp sorts blocks by mergePriority, then by
 * their extents along a push direction and its perpendiculars.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using Renvelin;
using BlockMerger;

public class TileBlock : Resource {

    /// <summary>
    /// The order Up, Down, Left, Right is also the index order of maxExtends and the result of
    /// indexOfDir, so these three must stay in step.
    /// </summary>
    public static Point[] dirs = { Vector2.Up, Vector2.Down, Vector2.Left, Vector2.Right };

    public static Color c(string hexCode) {
        return new Color(hexCode);
    }

    /// <summary>
    /// Indexed by value - 1, so its nine entries cover values 1 to LARGEST_BLOCK_VALUE; readPalette
    /// can overwrite the first eight.
    /// </summary>
    public static Color[] colors = {
        c("9bafb4"),
        c("93d12b"),
        c("f65589"),
        c("ffa256"),
        c("56c3c1"),
        c("c551b8"),
        c("39916d"),
        c("e28961"),
        c("e95ba0"),
    };

    public static Color floorColor = c("5e4a3d");
    public static Color floorColor2 = c("915a4e");
    public static Color bgColor = c("39365d");
    public static Color defaultColor = c("000000");
    public static Color goldColor = Colors.Gold;
    public static Color silverColor = Colors.Silver;
    public static Color anchorColor = Colors.DarkGray;
    public static Color frozenColor = Colors.DarkCyan;

    /// <summary>
    /// Lower pitch for higher values, with a +0.2 lift for values 1 and 2: value 1 gives 1.45 -
    /// 0.12 + 0.2 = 1.53, value 2 gives 1.41, value 3 gives 1.09.
    /// </summary>
    public float pitch(){
        return 1.45f - value * 0.12f + (value <= 2 ? 0.2f : 0f);
    }

    /// <summary>
    /// Falls linearly by 0.2 per value: value 1 gives 1.8, value 9 gives 0.2.
    /// </summary>
    public float pitch2(){
        return 2 - value * 0.20f;
    }

    public Color getColor(bool ignoreSpecialProperty = false){
        return getColor(value, ignoreSpecialProperty);
    }

    /// <summary>
    /// Uses this block's own flags and id with a caller-chosen value. ignoreSpecialProperty turns
    /// off only the anchor and gold/silver tints; the frozen tint still applies.
    /// </summary>
    public Color getColor(int value, bool ignoreSpecialProperty = false){
        return getColor(value, frozen, immovable && !ignoreSpecialProperty, gold && !ignoreSpecialProperty, id);
    }

    /// <summary>
    /// A value outside 1..9 logs an error and returns black. The tints are checked in a fixed
    /// order: frozen, then anchor, then silver, then gold, so a frozen gold block shows only the
    /// frozen tint.
    /// </summary>
    public static Color getColor(int value, bool frozen, bool immovable = false, bool gold = false, int id = 0){
        int i = value - 1;
        if(i < 0 || i >= colors.Length){
            GD.PrintErr("Asking for color data while block has invalid value: " + value);
            return defaultColor;
        }
        // LinearInterpolate at 0.5 gives the midpoint between the block colour and DarkCyan.
        if(frozen){
            return colors[i].LinearInterpolate(frozenColor, 0.5f);
        }
        // The interpolation starts from the anchor grey and moves 30% toward the block colour, so
        // the result is 70% grey. The silver and gold cases below follow the same pattern.
        if(immovable){
            return anchorColor.LinearInterpolate(colors[i], 0.3f);
        }
        if(isSilverVisually(gold, id)){
            return silverColor.LinearInterpolate(colors[i], 0.3f);
        }
        if(gold){
            return goldColor.LinearInterpolate(colors[i], 0.3f);
        }
        return colors[i];
    }

    /// <summary>
    /// Holds furthestInDirection results per dirs index. It is only valid while cacheUpToDate is
    /// true.
    /// </summary>
    private int[] maxExtends = new int[4];
    
    /// <summary>
    /// The image must be locked before GetPixel can read it in Godot 3, and it is unlocked once
    /// reading is done.
    /// </summary>
    public static void initColors(){
        Image palette = GD.Load<Texture>("res://gfx/palette.png").GetData();
        palette.Lock();
        readPalette(palette);
        palette.Unlock();
    }

    public bool goop;

    private static void readPalette(Image image){
        // An image shorter than 10 rows would run out of rows for the two scene colours plus eight
        // block colours, so the built-in defaults are kept instead.
        if(image.GetHeight() < 10){
            return;
        }
        bgColor = image.GetPixel(0, 0);
        floorColor = image.GetPixel(0, 1);
        // Rows 2 to 9 of column 0 fill colors[0..7]; colors[8] keeps its hex default.
        for(int i = 0; i < 8; i ++){
            Color color = image.GetPixel(0, i + 2);
            colors[i] = color;
        }
    }

    public const int LARGEST_BLOCK_VALUE = 9;

    /// <summary>
    /// Besides its use in setPropertiesFromId, id selects silver versus gold (id % 1000), picks the
    /// gold light layer (id % 5) and is the last tie-breaker in TileBlockDirectionalComp.
    /// </summary>
    public int id;
    public int value;
    
    public bool gold, immovable, frozen;

    /// <summary>
    /// Only TileBlockDirectionalComp.Compare reads this; false sorts before true.
    /// </summary>
    public bool mergePriority; //temporary thing, not saved

    public List<Point> tiles;
    /// <summary>
    /// Read in steps of two, so Count is expected to be even; an odd count makes updateTileMap
    /// index past the end.
    /// </summary>
    public List<Point> connections; // indicies correspond to connections among tiles list e.g. tiles[id] <----> tiles[id+1]

    /// <summary>
    /// Can be shared by copies made with keepTileNode, and its refCount counts those holders.
    /// </summary>
    public TileNode tileNode;

    /// <summary>
    /// A gold block whose id % GOLD_ID equals 1 is drawn as silver, e.g. id 1001.
    /// </summary>
    public const int SILVER_BLOCK_ID = 1;
    public const int GOLD_ID = 1000;
    public const int ANCHOR_ID = 2000;
    public const int FROZEN_ID = 4000;
    public const int GOOP_ID = 8000;
    public const int INVERSE_ID = 16000;
    public const int STEPPER_ID = 32000;

    /// <summary>
    /// Both lists are copied, so the caller can keep editing its own lists; null connections become
    /// an empty list.
    /// </summary>
    public TileBlock(List<Point> points, List<Point> connections = null) {
        tiles = new List<Point>(points);
        this.connections = connections == null ? new List<Point>() : new List<Point>(connections);
    }

    /// <summary>
    /// Starts false, so the first face-centre or extent query builds the cache.
    /// </summary>
    private bool cacheUpToDate;
    private Vector2 faceCenter;

    /// <summary>
    /// Copies neither mergePriority nor the caller's tileNode unless asked, so a plain copy starts
    /// with no node and mergePriority false.
    /// </summary>
    private TileBlock(TileBlock other, bool keepTileNode) {
        tiles = other.tiles; // Copy by reference for memory efficiency, shouldn't be edited in place anyway...
        connections = other.connections;
        id = other.id;
        value = other.value;
        immovable = other.immovable;
        gold = other.gold;
        frozen = other.frozen;
        goop = other.goop;

        // Each holder of a shared node adds one to refCount, so the node stays alive until every
        // holder has released it.
        if(keepTileNode){
            tileNode = other.tileNode;
            if(tileNode != null){
                tileNode.refCount++;
            }
        }

        // Copying the cache is valid because tiles is the same list, so the cached face centre and
        // extents still match it.
        cacheUpToDate = other.cacheUpToDate;
        faceCenter = other.faceCenter;
        // maxExtends is a fresh array from the field initializer; it is filled element by element
        // so the two caches stay independent.
        for(int i = 0; i < maxExtends.Length; i ++){
            maxExtends[i] = other.maxExtends[i];
        }
    }

    public TileBlock copy(bool keepTileNode = false){
        return new TileBlock(this, keepTileNode);
    }

    /// <summary>
    /// Frees the node whatever its refCount is. Other copies still pointing at it then fail
    /// IsInstanceValid and skip it.
    /// </summary>
    public void reallyFreeGodotNode(){
        if(tileNode != null && IsInstanceValid(tileNode)){
            tileNode.Free();
        }
        tileNode = null;
    }

    /// <summary>
    /// Releases this block's share. The reference is cleared only when the node is freed, so each
    /// holder should call this once.
    /// </summary>
    public void freeNodeIfLastOne(){
        if(tileNode != null && IsInstanceValid(tileNode)){
            tileNode.refCount--;
            if(tileNode.refCount <= 0){
                tileNode.Free();
                tileNode = null;
            }
        }
    }

    /// <summary>
    /// Detaches the node from its parent before releasing this block's share, so a node that other
    /// holders still count survives off-screen.
    /// </summary>
    public void hideGodotNode(){
        if(tileNode != null && IsInstanceValid(tileNode)){
            tileNode.GetParent().RemoveChild(tileNode);
            tileNode.refCount--;
            if(tileNode.refCount <= 0){
                tileNode.Free();
                tileNode = null;
            }
        }
    }

    /// <summary>
    /// Matches each axis within 0.2, e.g. (1, 0) gives index 3. Any other vector logs an error and
    /// maps to index 0 (Up).
    /// </summary>
    public static int indexOfDir(Vector2 direction){
        for(int i = 0; i < dirs.Length; i ++){
            if(Math.Abs(dirs[i].x - direction.x) < 0.2f && Math.Abs(dirs[i].y - direction.y) < 0.2f){
                return i;
            }
        }
        GD.PrintErr("Direction is not a cardinal direction: " + direction);
        return 0;
    }

    public void initBlockValue(){
        if(tileNode != null){
            tileNode.updateVisualValue(value);
        }
    }

    /// <summary>
    /// Compares only value and id; tiles, positions and the goop and frozen flags are ignored.
    /// </summary>
    public bool isEqualTo(TileBlock other){
        return value == other.value && id == other.id;
    }

    /// <summary>
    /// Draws the block into the node's tile maps once. fxInitialized makes later calls, including
    /// calls from copies sharing the node, return early.
    /// </summary>
    public void updateTileMap(){
        if(tileNode == null || tileNode.fxInitialized){
            return; //previously updated before
        }
        TileMap mainMap = tileNode.tileMap;
        TileMap faceMap = tileNode.frameMap;
        TileMap iceMap = tileNode.iceFrameMap;
        TileMap goopMap = tileNode.goopFrameMap;
        // Cells are placed relative to the face centre, so the node's origin sits on the face. The
        // centre can be a half-integer, which the doubling below turns into whole map cells.
        Vector2 mainTilePos = getFaceCenterPosition();
        foreach(Point point in tiles){
            Vector2 refPoint = point - mainTilePos;
            string blockName = "block" + value;
            string borderName = null;
            // Anchor blocks swap their numbered tile for a blank tile with an anchor frame; silver
            // and gold keep the numbered tile and only get a frame. Plain blocks leave borderName
            // null, so no frame tile is found.
            if(immovable){
                blockName = "ablock_blank";
                borderName = "anchor_frame";
            }else if(isSilverVisually()){
                borderName = "silver_frame";
            }else if(isGoldenVisually()){
                borderName = "gold_frame";
            }
            int blockIndex = mainMap.TileSet.FindTileByName(blockName);
            int borderIndex = faceMap.TileSet.FindTileByName(borderName);
            int iceIndex = iceMap.TileSet.FindTileByName("ice_frame");
            int goopIndex = goopMap.TileSet.FindTileByName("goop_frame");
            int whiteIndex = tileNode.shineMap.TileSet.FindTileByName("white");
            // Each grid cell covers a 2x2 patch of map cells. For point (3,4) with face centre
            // (3.5,4), refPoint is (-0.5,0) and the patch is (-1,0), (0,0), (-1,1), (0,1).
            for(int ix = 0; ix < 2; ix ++){
                for(int iy = 0; iy < 2; iy ++){
                    mainMap.SetCell((int)(refPoint.x * 2 + ix), (int)(refPoint.y * 2 + iy), blockIndex);
                    faceMap.SetCell((int)(refPoint.x * 2 + ix), (int)(refPoint.y * 2 + iy), borderIndex);
                    if(frozen){
                        tileNode.frozen = true;
                        iceMap.SetCell((int)(refPoint.x * 2 + ix), (int)(refPoint.y * 2 + iy), iceIndex);
                    }
                    if(goop){
                        goopMap.SetCell((int)(refPoint.x * 2 + ix), (int)(refPoint.y * 2 + iy), goopIndex);
                    }
                    tileNode.shineMap.SetCell((int)(refPoint.x * 2 + ix), (int)(refPoint.y * 2 + iy), whiteIndex);
                }
            }
            if(isGoldenVisually()){
                spawnGoldFx(tileNode, refPoint);
            }
            if(frozen){
                spawnIceFx(tileNode, refPoint);
            }
        }
        List<Vector2> extraLinkPoints = new List<Vector2>();
        // Walks the connection list in pairs. Only pairs whose cells are not joined through the
        // block's own tiles get a visible ghost link.
        for(int i = 0; i < connections.Count; i += 2){
            Point connP1 = connections[i];
            Point connP2 = connections[i + 1];
            if(!areContiguous(connP1, connP2)){
                GhostLink newLink = Main.LoadResource<GhostLink>("fx/GhostLink.tscn");
                tileNode.ghostLink.AddChild(newLink);
                // Grid offsets are scaled by 32 to pixels, the same scale used by
                // relativePosOfTilePoint and the particle positions.
                Vector2 refPoint1 = (connP1 - mainTilePos) * 32;
                Vector2 refPoint2 = (connP2 - mainTilePos) * 32;
                newLink.setupLine(refPoint1, refPoint2, getColor());
                extraLinkPoints.Add(refPoint1);
                extraLinkPoints.Add(refPoint2);
                // Any split link hides the single face and shows the extra eyes instead, placed at
                // the link endpoints.
                tileNode.extraEyes.Visible = true;
                tileNode.faceNode.Visible = false;
            }
        }
        // Called even when the list is empty, i.e. when no ghost link was made.
        tileNode.positionExtraEyes(extraLinkPoints);

        // Autotile bitmasks are refreshed only after every cell is set, so neighbouring cells pick
        // the right tile variants.
        mainMap.UpdateBitmaskRegion();
        faceMap.UpdateBitmaskRegion();
        iceMap.UpdateBitmaskRegion();
        goopMap.UpdateBitmaskRegion();
        // Tints anchor blocks with their value colour while skipping the anchor grey, since the
        // blank tile carries no colour of its own.
        if(immovable){
            mainMap.Modulate = getColor(value, true);
        }
        if(isGoldenVisually()){
            // Bit 9 is used for the face node and the main map. The gold frame gets one of bits 2
            // to 6 from id % 5, e.g. id 1003 gives bit 5.
            int bgLightMask = 1 << 9;
            int goldLightMask = 1 << (2 + (id % 5));
            PresentationLayerSingleton.instance.makeSureGoldFxIsSpawned(id);
            faceMap.LightMask = goldLightMask;
            tileNode.faceNode.LightMask = bgLightMask;
            mainMap.LightMask = bgLightMask;
        }

        tileNode.fxInitialized = true;
    }

    /// <summary>
    /// Only acts on a frozen block that has a node.
    /// </summary>
    public void refreshIceMap(bool cracked){
        if(!frozen || tileNode == null){
            return;
        }
        refreshIceMap(cracked, tileNode, tiles, getFaceCenterPosition());
    }

    /// <summary>
    /// Static so callers can pass any tile list and centre. It rewrites every ice cell as plain or
    /// cracked ice, then refreshes the bitmasks.
    /// </summary>
    public static void refreshIceMap(bool cracked, TileNode tileNode, List<Point> tiles, Vector2 mainTilePos){
        TileMap iceMap = tileNode.iceFrameMap;
        foreach(Point point in tiles){
            Vector2 refPoint = point - mainTilePos;
            int frozenId = iceMap.TileSet.FindTileByName("ice_frame");
            if(cracked){
                frozenId = iceMap.TileSet.FindTileByName("ice_cracked");
            }
            for(int ix = 0; ix < 2; ix ++){
                for(int iy = 0; iy < 2; iy ++){
                    tileNode.frozen = true;
                    iceMap.SetCell((int)(refPoint.x * 2 + ix), (int)(refPoint.y * 2 + iy), frozenId);
                }
            }
        }
        iceMap.UpdateBitmaskRegion();
    }

    /// <summary>
    /// position is a grid offset from the face centre, scaled to pixels. The lifetime is random
    /// between 2 and 3 seconds.
    /// </summary>
    public void spawnGoldFx(TileNode tileNode, Vector2 position){
        CPUParticles2D particleFx = goldFx();
        particleFx.Position = position * 32;
        particleFx.Emitting = true;
        particleFx.Lifetime = (float)GD.RandRange(2, 3);
        tileNode.goldFxNode.AddChild(particleFx);
    }

    public static CPUParticles2D goldFx(){
        return GD.Load<PackedScene>("res://fx/GoldSparkle.tscn").Instance<CPUParticles2D>();
    }

    public void spawnIceFx(TileNode tileNode, Vector2 position){
        CPUParticles2D particleFx = iceFx();
        particleFx.Position = position * 32;
        particleFx.Emitting = true;
        particleFx.Lifetime = (float)GD.RandRange(2, 3);
        // Ice particles go into the same goldFxNode container as the gold ones.
        tileNode.goldFxNode.AddChild(particleFx);
    }

    public static CPUParticles2D iceFx(){
        return GD.Load<PackedScene>("res://fx/IceSparkle.tscn").Instance<CPUParticles2D>();
    }

    /// <summary>
    /// Lazily builds the cache; anything that changes tiles must refresh it, as moveBlock does.
    /// </summary>
    public Vector2 getFaceCenterPosition(){
        if(!cacheUpToDate){
            updateCachedValues();
        }
        return faceCenter;
    }

    /// <summary>
    /// An empty block returns (999,999); calcCenter gives (0,0) in that case.
    /// </summary>
    private Vector2 calcFaceCenterPosition(){
        Vector2 blockCenter = calcCenter();

        //Try to find the best cell for the face, targetting:
        //- A 2x2 cell for the face minimum, where we've occupied all cells.
        //- A 1x2 cell for the face, to ensure some face that looks normal
        //- Otherwise, a 1x1 cell for some sort of face
        //Where if there's ties, we choose the cell closest to the block center.
        Vector2 bestFacePosition = new Vector2(999,999);
        bool bestFaceIs2x2 = false;
        foreach(Point point in tiles){
            // Despite the name, this checks all eight neighbours, i.e. whether point is the middle
            // of a filled 3x3 square.
            bool cell2x2Exists = tiles.Contains(point + Vector2.Up) && tiles.Contains(point + Vector2.Right) && tiles.Contains(point + Vector2.Left) && tiles.Contains(point + Vector2.Down) && 
                tiles.Contains(point + Vector2.Left + Vector2.Up) && tiles.Contains(point + Vector2.Left + Vector2.Down) && 
                tiles.Contains(point + Vector2.Right + Vector2.Up) && tiles.Contains(point + Vector2.Right + Vector2.Down);
            // Once a 2x2 face has been picked, single cells and dominoes are only considered at
            // points in the middle of a 3x3, so a smaller face cannot replace a square face.
            if(bestFaceIs2x2 == false || cell2x2Exists){
                Vector2 point1x1 = point;
                if(point1x1.DistanceSquaredTo(blockCenter) < bestFacePosition.DistanceSquaredTo(blockCenter)){
                    if(cell2x2Exists){
                        bestFaceIs2x2 = true;
                    }
                    bestFacePosition = point1x1;
                }
                // Checking only Down and Right neighbours still finds every domino once. For tiles
                // (0,0),(1,0) the midpoint (0.5,0) lies on the centre and beats the cell (0,0).
                foreach(Vector2 adjacent in new Vector2[] {Vector2.Down, Vector2.Right}){
                    if(tiles.Contains(point + adjacent)){
                        Vector2 point1x2 = point + adjacent / 2;
                        if(point1x2.DistanceSquaredTo(blockCenter) < bestFacePosition.DistanceSquaredTo(blockCenter)){
                            if(cell2x2Exists){
                                bestFaceIs2x2 = true;
                            }
                            bestFacePosition = point1x2;
                        }
                    }
                }
            }
            // Vector2.Up is (0,-1), so this square's centre is point + (0.5,-0.5). For the 2x2 at
            // (0..1, 0..1), point (0,1) gives (0.5,0.5).
            if(tiles.Contains(point + Vector2.Up) && tiles.Contains(point + Vector2.Right) && tiles.Contains(point + Vector2.Up + Vector2.Right)){
                Vector2 cell2x2 = point + (Vector2.Up + Vector2.Right) / 2; 
                // The first square found replaces any earlier single or domino face regardless of
                // distance; later squares must be closer to win.
                if(bestFaceIs2x2 == false || cell2x2.DistanceSquaredTo(blockCenter) < bestFacePosition.DistanceSquaredTo(blockCenter)){
                    bestFaceIs2x2 = true;
                    bestFacePosition = cell2x2;
                }
            }
        }
        return bestFacePosition;
    }

    /// <summary>
    /// Throws if either point is not in the block. Otherwise it reports whether the two cells lie
    /// in the same 4-connected group of tiles.
    /// </summary>
    public bool areContiguous(Point p1, Point p2){
        if(!tiles.Contains(p1) || !tiles.Contains(p2)){
            throw new Exception("Invalid point coordinates for block: " + p1 + ";" + p2);
        }
        // Starts with one group per tile and keeps merging groups that touch until only separate
        // components remain.
        List<List<Point>> pointGroups = new List<List<Point>>();
        foreach(Point point in tiles){
            pointGroups.Add(new List<Point>(){point});
        }
        for(int i = 0; i < pointGroups.Count; i ++){
            List<Point> pointGroup = pointGroups[i];
            for(int j = i + 1; j < pointGroups.Count; j ++){
                bool foundAnyContigiousPoint = false;
                List<Point> otherPointGroup = pointGroups[j];
                for(int ip1 = pointGroup.Count - 1; ip1 >= 0; ip1 --){
                    Point pp1 = pointGroup[ip1];
                    for(int ip2 = otherPointGroup.Count - 1; ip2 >= 0; ip2 --){
                        Point pp2 = otherPointGroup[ip2];
                        // A Manhattan distance of at most 1 means orthogonally adjacent, or the
                        // same cell listed twice.
                        if(Math.Abs(pp1.x - pp2.x) + Math.Abs(pp1.y - pp2.y) <= 1){
                            pointGroup.AddRange(otherPointGroup);
                            pointGroups.Remove(otherPointGroup);
                            // After a merge the group at i absorbed j, and i < j keeps its index.
                            // Setting j = i restarts the scan at i + 1 so the enlarged group is
                            // checked against every remaining group.
                            j = i;
                            foundAnyContigiousPoint = true;
                            break;
                        }
                    }
                    if(foundAnyContigiousPoint){
                        break;
                    }
                }
            }
        }
        // With one group left, the block is connected, so any two of its cells can reach each
        // other.
        if(pointGroups.Count <= 1){
            //All of the block's points are contiguous, so all tiles can connect.
            return true;
        }
        foreach(List<Point> pointGroup in pointGroups){
            bool containsP1 = pointGroup.Contains(p1);
            bool containsP2 = pointGroup.Contains(p2);
            if(containsP1 && containsP2){
                return true;
            }else if(containsP1 ^ containsP2){
                return false; //One is in a point group without the other
            }
        }
        return false; //Neither point was in a point group??? Either of tile edit failure, or input failure
    }

    public bool contains(Point point){
        return tiles.Contains(point);
    }

    /// <summary>
    /// Returns the first tile in list order and throws for an empty block.
    /// </summary>
    public Point firstPoint(){
        foreach(Point point in tiles){
            return point;
        }
        throw new Exception("Can't get point of empty block.");
    }

    /// <summary>
    /// Pixel offset of a cell from the face centre: point (4,2) with face centre (3.5,2) gives
    /// (16,0).
    /// </summary>
    public Vector2 relativePosOfTilePoint(Point tilepoint){
        return ((Vector2)tilepoint - getFaceCenterPosition()) * 32;
    }

    /// <summary>
    /// Two anchors may merge with each other, but a gold block may merge with neither another gold
    /// nor an anchor, and a frozen block never merges.
    /// </summary>
    public bool canBeMerged(TileBlock other){
        return this != other && value == other.value && (!gold || !other.gold) && (!gold || !other.immovable) 
            && (!immovable || !other.gold) && !frozen && !other.frozen;
    }

    /// <summary>
    /// Lists are concatenated without removing duplicates. id stays 0 and frozen false unless the
    /// caller sets them, and the cache is not built yet. Merging two value-9 blocks gives value 10,
    /// which getColor reports as invalid.
    /// </summary>
    public static TileBlock merge(TileBlock one, TileBlock other){
        List<Point> mergedPoints = new List<Point>();
        mergedPoints.AddRange(one.tiles);
        mergedPoints.AddRange(other.tiles);
        List<Point> mergedConnections = new List<Point>();
        mergedConnections.AddRange(one.connections);
        mergedConnections.AddRange(other.connections);

        return new TileBlock(mergedPoints, mergedConnections){
            value = one.value + 1,
            gold = one.gold || other.gold,
            immovable = one.immovable || other.immovable,
            goop = false, //Goop effect goes away after merge.
        };
    }

    /// <summary>
    /// Centre of the bounding box: tiles (0,0),(0,1),(1,1) give (0.5,0.5).
    /// </summary>
    public Vector2 calcCenter(){
        Vector2 min = new Vector2(999,999);
        Vector2 max = new Vector2(-999,-999);
        foreach(Point point in tiles){
            min.x = Math.Min(min.x, point.x);
            min.y = Math.Min(min.y, point.y);
            max.x = Math.Max(max.x, point.x);
            max.y = Math.Max(max.y, point.y);
        }
        return (max + min) / 2;
    }

    /// <summary>
    /// Picks the tiles on the bounding-box side facing dir. A zero vector falls through to the last
    /// branch, the top row (smallest y).
    /// </summary>
    public List<Point> onEdge(Point dir){ //Returns all points on this tile given an input cardinal direction
        Point min = new Point(999, 999);
        Point max = new Point(-999, -999);
        foreach(Point point in tiles){
            min.x = Math.Min(min.x, point.x);
            min.y = Math.Min(min.y, point.y);
            max.x = Math.Max(max.x, point.x);
            max.y = Math.Max(max.y, point.y);
        }
        List<Point> res = new List<Point>();
        foreach(Point point in tiles){
            if(dir.x > 0){
                if(point.x == max.x){
                    res.Add(point);
                }
            }else if(dir.x < 0){
                if(point.x == min.x){
                    res.Add(point);
                }
            }else if(dir.y > 0){
                if(point.y == max.y){
                    res.Add(point);
                }
            }else{
                if(point.y == min.y){
                    res.Add(point);
                }
            }
        }
        return res;
    }

    /// <summary>
    /// Must run after any change to tiles; moveBlock calls it, and nothing else in this class marks
    /// the cache stale.
    /// </summary>
    public void updateCachedValues(){
        faceCenter = calcFaceCenterPosition();
        for(int i = 0; i < dirs.Length; i ++){
            maxExtends[i] = calcFurthestInDirection(dirs[i]);
        }
        cacheUpToDate = true;
    }

    /// <summary>
    /// Larger results mean further along dir, so extents can be compared the same way in every
    /// direction.
    /// </summary>
    public int furthestInDirection(Point dir){
        if(!cacheUpToDate){
            updateCachedValues();
        }
        return maxExtends[indexOfDir(dir)];
    }

    private int calcFurthestInDirection(Point dir){
        Point min = new Point(999, 999);
        Point max = new Point(-999, -999);
        foreach(Point point in tiles){
            min.x = Math.Min(min.x, point.x);
            min.y = Math.Min(min.y, point.y);
            max.x = Math.Max(max.x, point.x);
            max.y = Math.Max(max.y, point.y);
        }
        // The minimum sides are negated so the larger number stays further along: a block spanning
        // y 2..5 gives -2 for Up and 5 for Down.
        if(dir.x > 0){
            return max.x;
        }else if(dir.x < 0){
            return -min.x;
        }else if(dir.y > 0){
            return max.y;
        }else{
            return -min.y;
        }
    }

    /// <summary>
    /// A comparer that is negative when a is further along dir: for Right, a.x = 5 and b.x = 3 give
    /// -1, so a sorts first.
    /// </summary>
    public static int furtherInDirection(Point a, Point b, Point dir){
        if(dir.x > 0){
            return -a.x.CompareTo(b.x);
        }else if(dir.x < 0){
            return a.x.CompareTo(b.x);
        }else if(dir.y > 0){
            return -a.y.CompareTo(b.y);
        }else{
            return a.y.CompareTo(b.y);
        }
    }

    /// <summary>
    /// Builds new lists instead of editing in place, because copies share the old lists by
    /// reference and must keep their positions.
    /// </summary>
    public void moveBlock(Point dir){
        //Assumes that correct calculations have already been performed to avoid bumping into walls.
        List<Point> movedTiles = new List<Point>();
        List<Point> movedConnections = new List<Point>();
        foreach(Point p in tiles){
            movedTiles.Add(p + dir);
        }
        foreach(Point c in connections){
            movedConnections.Add(c + dir);
        }
        tiles = movedTiles;
        connections = movedConnections;
        updateCachedValues();
    }

    /// <summary>
    /// Counts tiles of this block that have a tile of other one step along dir, minus the reverse.
    /// This block at (0,0) and other at (1,0) with dir Right give +1.
    /// </summary>
    public int dramaticMergePriority(TileBlock other, Point dir){
        int priority = 0;
        foreach(Point point in tiles){
            if(other.tiles.Contains(point + dir)){
                priority ++;
            }
        }
        foreach(Point point in other.tiles){
            if(tiles.Contains(point + dir)){
                priority --;
            }
        }
        return priority;
    }

    /// <summary>
    /// Returns true only when the node was just added to container. A new node gets one count for
    /// this block and another when it is added, so it starts at 2.
    /// </summary>
    public bool spawnNodeIfNecessary(Node container){
        if(tileNode == null){
            PackedScene tileScene = ResourceLoader.Load<PackedScene>("res://Tile.tscn");
            tileNode = tileScene.Instance<TileNode>();
            tileNode.refCount ++;
        }
        // IsAParentOf checks every ancestor level, so a node nested deeper under container counts
        // as present and is not added again.
        if(!container.IsAParentOf(tileNode)){
            tileNode.refCount ++;
            container.AddChild(tileNode);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Value 1 scores the base. Each further level adds moveScore + currMergeCost, and moveScore
    /// then becomes 2*moveScore + 2. Plain blocks give 1, 4, 10, 22; a value-2 gold gives 1001 + 5
    /// = 1006.
    /// </summary>
    public int score(){
        int moveScore = 1;  //cost of making the block waypoint without any copies (or special block)
        int mergeScore = 2; //every merge adds an additional move and 1 to the merging cost

        int finalScore = 1;
        int currMergeCost = 2;
        // Silver is checked before gold, so a silver block scores like a plain one even though its
        // gold flag is set.
        if(isSilverVisually()){
            finalScore = 1;
            currMergeCost = 2;
        }else if(gold){
            finalScore = 1001;
            currMergeCost = 4;
        }else if(immovable){
            finalScore = 1;
            currMergeCost = 2;
        }
        for(int i = 1; i < value; i ++){
            finalScore += moveScore + currMergeCost;
            moveScore += moveScore + mergeScore;
        }
        return finalScore;
    }

    public static bool isSilverVisually(bool gold, int id){
        return gold && id % GOLD_ID == SILVER_BLOCK_ID;
    }

    public bool isSilverVisually(){
        return isSilverVisually(gold, id);
    }

    /// <summary>
    /// Exactly one of isSilverVisually and isGoldenVisually is true for a gold block; both are
    /// false otherwise.
    /// </summary>
    public bool isGoldenVisually(){
        return gold && id % GOLD_ID != SILVER_BLOCK_ID;
    }

    public bool isSpecial(){
        return gold || immovable;
    }

    /// <summary>
    /// Maps each tool to its rule; LINK refuses frozen, gold and anchor blocks, and an unlisted
    /// tool gives false.
    /// </summary>
    public bool canBeTooled(Main.Tool tool){
        switch(tool){
            case Main.Tool.NONE:
                return false;
            case Main.Tool.FREEZE:
                return canBeFrozen();
            case Main.Tool.HAMMER:
                return canBeDestroyed();
            case Main.Tool.SAW:
                return canBeCut();
            case Main.Tool.GOOP:
                return canBeGooped();
            case Main.Tool.PICKAXE:
                return canBePickaxed();
            case Main.Tool.LINK:
                return !frozen && !gold && !immovable;
        }
        return false;
    }

    public bool canBeDestroyed(){
        return !gold && !immovable;
    }

    /// <summary>
    /// Gold and anchor blocks can also be frozen; only an already frozen block is refused.
    /// </summary>
    public bool canBeFrozen(){
        return !frozen;
    }
    public bool canBeCut(){
        return !gold && !immovable && value > 1;
    }

    public bool canBeGooped(){
        return !goop && !gold && !immovable;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a gold or anchor block passes only when its value is
    /// above 1.
    /// </summary>
    public bool canBePickaxed(){
        return !gold && !immovable || value > 1;
    }

    /// <summary>
    /// Peels off flag offsets from largest to smallest on a local copy, leaving id unchanged: id
    /// 3001 sets immovable (leaving 1001) and then gold. The test is strict &gt;, so an id exactly
    /// equal to an offset does not set that flag, and flags already set are never cleared.
    /// </summary>
    public void setPropertiesFromId(){
        int currId = id;
        if(currId > GOOP_ID){
            goop = true;
            currId -= GOOP_ID;
        }
        if(currId > FROZEN_ID){
            frozen = true;
            currId -= FROZEN_ID;
        }
        if(currId > ANCHOR_ID){
            immovable = true;
            currId -= ANCHOR_ID;
        }
        if(currId > GOLD_ID){
            gold = true;
            currId -= GOLD_ID;
        }
    }

    public void activateHighlight(){
        BlockMerger.Visuals.initBlockHighlight(this, Main.instance, false);
    }

    public void stopHighlight(){
        BlockMerger.Visuals.stopHighlight(this, Main.instance);
    }
}

public class TileBlockDirectionalComp : IComparer<TileBlock> {

    public Point dir;

    public Point dirO;
    public Point dirN;
    public Point dirN2;

    /// <summary>
    /// dirO is the opposite direction; dirN and dirN2 are the two perpendiculars, e.g. Right gives
    /// Up and Down.
    /// </summary>
    public TileBlockDirectionalComp(Point dir){
        this.dir = dir;
        dirO = new Point(-dir.x, -dir.y);
        dirN = new Point(dir.y, -dir.x);
        dirN2 = new Point(-dir.y, dir.x);
    }

    /// <summary>
    /// Blocks with mergePriority false come first; only ties go on to the positional order.
    /// </summary>
    public int Compare(TileBlock x, TileBlock y)
    {
        int priorityOrder = x.mergePriority.CompareTo(y.mergePriority);
        if(priorityOrder != 0){
            return priorityOrder;
        }
        return CompareIgnoreMergePriority(x, y);
    }

    public int CompareIgnoreMergePriority(TileBlock x, TileBlock y)
    {
        // Ascending extent along dir, so for Right the block with the smaller max x comes first.
        int ismallerMainDir = x.furthestInDirection(dir).CompareTo(y.furthestInDirection(dir));
        if(ismallerMainDir == 0){
            // Negated because the dirO extent grows toward the back, so for Right the block with
            // the smaller min x comes first.
            ismallerMainDir = -x.furthestInDirection(dirO).CompareTo(y.furthestInDirection(dirO));
            if(ismallerMainDir == 0){
                ismallerMainDir = x.furthestInDirection(dirN).CompareTo(y.furthestInDirection(dirN));
                if(ismallerMainDir == 0){
                    ismallerMainDir = x.furthestInDirection(dirN2).CompareTo(y.furthestInDirection(dirN2));
                    if(ismallerMainDir == 0){
                        // Blocks with equal extents on all four sides fall back to id, and equal
                        // ids compare as 0.
                        ismallerMainDir = x.id.CompareTo(y.id);
                    }
                }
            }
        }
        return ismallerMainDir;
    }
}
