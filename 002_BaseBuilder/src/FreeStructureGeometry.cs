/*
 * Checks and normalises the geometry of build pieces that can sit off the grid. SetLocalPosition
 * splits a free position into grid cell, level and offset, and ValidOffsets checks those offsets
 * are in range. Validate first rejects overlapping pairs within one anchor. It then grows a set of
 * supported pieces until no more can be added. Supports, AllowsStructureContact and
 * RoofBoundaryCovered share helpers that turn pieces into axis-aligned rectangles and wall
 * segments. They compare those shapes within JoinTolerance.
 */
namespace BaseBuilder;
using System;using System.Collections.Generic;using System.Linq;
/// <summary>
/// Pieces that the Rules predicates mark as snapped are exempt. Other pieces need finite offsets,
/// within about 2 horizontally and 1.5 vertically (4 for ground supports). Pieces that are not
/// free-placed must have all offsets at exactly zero. The bounds match what SetLocalPosition
/// produces by rounding to the nearest cell.
/// </summary>
internal static class FreeStructureGeometry{internal const float JoinTolerance=.025f;internal static bool ValidOffsets(Piece p)=>Rules.IsSunkenStairs(p)||Rules.IsCornerColumn(p)||Rules.IsSnappedStairRailing(p)||Rules.IsSnappedGardenPatch(p)||Rules.IsSnappedSwitch(p)?true:float.IsFinite(p.OffsetX)&&float.IsFinite(p.OffsetY)&&float.IsFinite(p.OffsetZ)&&Math.Abs(p.OffsetX)<=2.0001f&&Math.Abs(p.OffsetZ)<=2.0001f&&Math.Abs(p.OffsetY)<=(Rules.IsGroundSupport(p)?4.0001f:1.5001f)&&(p.FreePlaced||p.OffsetX==0&&p.OffsetY==0&&p.OffsetZ==0);
/// <summary>
/// Horizontal cells are 4 units and levels are 3 units. For example x=5.1 gives X=1, OffsetX=1.1,
/// and y=7 gives Level=2, OffsetY=1. Ground supports are forced to level 0, so their whole height
/// goes into OffsetY. Other levels are clamped to 0..8.
/// </summary>
internal static void SetLocalPosition(Piece p,float x,float y,float z){p.X=(int)MathF.Round(x/4,MidpointRounding.AwayFromZero);p.Z=(int)MathF.Round(z/4,MidpointRounding.AwayFromZero);p.Level=Rules.IsGroundSupport(p)?0:Math.Clamp((int)MathF.Round(y/3,MidpointRounding.AwayFromZero),0,8);p.OffsetX=x-p.X*4f;p.OffsetY=y-p.Level*3f;p.OffsetZ=z-p.Z*4f;p.FreePlaced=true;}
/// <summary>
/// Uses exact float equality on offsets, so poses only match when every field is identical.
/// </summary>
internal static bool SamePose(Piece a,Piece b)=>a.X==b.X&&a.Z==b.Z&&a.Level==b.Level&&a.Rotation==b.Rotation&&a.FreePlaced==b.FreePlaced&&a.OffsetX==b.OffsetX&&a.OffsetY==b.OffsetY&&a.OffsetZ==b.OffsetZ;
/// <summary>
/// HalfX and HalfZ are half-extents measured from the centre.
/// </summary>
private readonly record struct Rect(float X,float Z,float HalfX,float HalfZ);
/// <summary>
/// Y is the base height shared by both endpoints.
/// </summary>
private readonly record struct Segment(float X1,float Z1,float X2,float Z2,float Y);

/// <summary>
/// Decides whether two pieces on the anchor may touch. Pieces on another anchor are refused. The
/// same piece, or two snapped pieces, are always allowed. Any listed contact rule, tried in both
/// argument orders, allows the contact. As a fallback, two edge pieces may meet end to end.
/// </summary>
internal static bool AllowsStructureContact(Anchor anchor,Piece p,Piece other){
bool WallDeck(Piece wall,Piece deck){
// A full wall can also carry a deck one storey (3 units) above its base.
return Rules.IsEdge(wall)&&Rules.IsDeck(deck)&&(Near(Height(wall),Height(deck))||Rules.IsFullWall(wall)&&Near(Height(wall)+3,Height(deck)))&&SegmentTouchesRect(Edge(wall),Footprint(deck));
}
bool WallRoof(Piece wall,Piece roof)=>Rules.IsFullWall(wall)&&Rules.IsRoof(roof)&&Near(Height(wall)+3,Height(roof))&&SegmentTouchesRect(Edge(wall),Footprint(roof));
bool InfillRoof(Piece infill,Piece roof)=>Rules.IsRoofInfill(infill)&&Rules.IsRoof(roof)&&Near(Height(infill),Height(roof))&&SegmentTouchesRect(Edge(infill),Footprint(roof));
// The first case covers a deck at the climb's own height whose area overlaps it. The second covers
// a deck one storey up that the climb's top end lands on.
bool ClimbDeck(Piece climb,Piece deck)=> Rules.IsClimb(climb)&&Rules.IsDeck(deck)&&((Near(Height(climb),Height(deck))&&InteriorOverlap(Footprint(climb),Footprint(deck)))||(Near(Height(climb)+3,Height(deck))&&LandingTouches(climb,deck)));
// Roofs only count at the column's top. Decks count at either the column's base or its top.
bool ColumnContact(Piece column,Piece surface)=> column.Kind==PieceKind.SupportColumn&&(Rules.IsDeck(surface)||Rules.IsRoof(surface))&&((Rules.IsDeck(surface)&&Near(Height(column),Height(surface)))||(Near(Height(column)+3,Height(surface))))&&Contains(Footprint(surface),Rules.LocalPosition(column).X,Rules.LocalPosition(column).Z);
// The test point lies 1.8 units in front of the plate's centre. The wall must span the plate's
// height from +1.05 to +1.35.
bool SwitchContact(Piece plate,Piece wall){if(plate.Kind!=PieceKind.LightSwitch||!Rules.IsFullWall(wall))return false;var c=Rules.LocalPosition(plate);var d=Rules.Rotate(0,1.8f,plate.Rotation);return Height(wall)<=c.Y+1.05f&&Height(wall)+3>=c.Y+1.35f&&PointSegmentDistanceSquared(c.X+d.x,c.Z+d.z,Edge(wall))<=.06300099f;}
// The column's centre must lie within squared distance r of either wall endpoint. The two pieces'
// 3-unit height ranges must also overlap.
bool ColumnEnd(Piece column,Piece edge){if(column.Kind!=PieceKind.SupportColumn||!Rules.IsEdge(edge))return false;var c=Rules.LocalPosition(column);var e=Edge(edge);const float r=.09f;return Height(edge)<=c.Y+3&&Height(edge)+3>=c.Y&&((c.X-e.X1)*(c.X-e.X1)+(c.Z-e.Z1)*(c.Z-e.Z1)<=r||(c.X-e.X2)*(c.X-e.X2)+(c.Z-e.Z2)*(c.Z-e.Z2)<=r);}
// Uses the far end of the steps, 2 ahead and 1.15 to each side. The steps must not also overlap
// the deck's interior.
bool StepsContact(Piece steps,Piece deck)=>Rules.IsEntrance(steps)&&Rules.IsDeck(deck)&&Near(Height(steps),Height(deck))&&SegmentTouchesRect(End(steps,2,1.15f),Footprint(deck))&&!InteriorOverlap(Footprint(steps),Footprint(deck));
// Rotation parities must differ, so the wall runs along the climb's long side. The wall line must
// sit exactly half a footprint from the climb's centre.
bool WallClimbSide(Piece wall,Piece climb){if(!Rules.IsEdge(wall)||!Rules.IsClimb(climb)||((wall.Rotation^climb.Rotation)&1)==0)return false;var e=Edge(wall);var r=Footprint(climb);return((climb.Rotation&1)==0?Near(Math.Abs(e.X1-r.X),r.HalfX):Near(Math.Abs(e.Z1-r.Z),r.HalfZ))&&SegmentTouchesRect(e,r)&&Height(wall)<=Height(climb)+3&&Height(wall)+3>=Height(climb);}
if(p.AnchorId!=other.AnchorId||p.AnchorId!=anchor.Id)return false;if(p.Id==other.Id)return true;if(!p.FreePlaced&&!other.FreePlaced)return true;
if(WallDeck(p,other)||WallDeck(other,p)||WallRoof(p,other)||WallRoof(other,p)||ClimbDeck(p,other)||ClimbDeck(other,p)||ColumnContact(p,other)||ColumnContact(other,p)||SwitchContact(p,other)||SwitchContact(other,p)||StepsContact(p,other)||StepsContact(other,p)||WallClimbSide(p,other)||WallClimbSide(other,p)||ColumnEnd(p,other)||ColumnEnd(other,p)||Rules.RailingFits(p,other)||Rules.RailingFits(other,p)||InfillRoof(p,other)||InfillRoof(other,p))return true;
// Edge pieces are joined if any pair of endpoints is within the squared-distance limit. Their
// 3-unit height ranges must also overlap.
if(Rules.IsEdge(p)&&Rules.IsEdge(other)){float D(float x,float z,float qx,float qz)=>(x-qx)*(x-qx)+(z-qz)*(z-qz);var a=Edge(p);var b=Edge(other);return Math.Min(Math.Min(D(a.X1,a.Z1,b.X1,b.Z1),D(a.X1,a.Z1,b.X2,b.Z2)),Math.Min(D(a.X2,a.Z2,b.X1,b.Z1),D(a.X2,a.Z2,b.X2,b.Z2)))<=.040000003f&&Math.Min(Height(p)+3,Height(other)+3)>=Math.Max(Height(p),Height(other));}
return false;}
/// <summary>
/// Builds a text key from the position rounded to thousandths, so 2.5 becomes "2500". The key uses
/// invariant culture, so it is stable across locales. Edge pieces are first moved 2 units forward
/// to their edge, and their key includes rotation parity instead of kind.
/// </summary>
internal static string Slot(Piece p){string Q(float v)=>MathF.Round(v*1000f,MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture);var(x,y,z)=Rules.LocalPosition(p);if(Rules.IsEdge(p)){var d=Rules.Forward(p.Rotation);x+=d.dx*2;z+=d.dz*2;}var prefix=Rules.IsEdge(p)?"edge/"+(p.Rotation&1):Rules.IsDeck(p)?"Floor":Rules.IsClimb(p)||Rules.IsEntrance(p)?"Climb":Rules.IsRoof(p)?"Roof":p.Kind.ToString();return $"{p.AnchorId}/free/{Q(x)}/{Q(y)}/{Q(z)}/{prefix}";}
internal static bool Validate(World world,out string reason)
{
reason="";var pieces=world.Pieces;
// Checks every unordered pair once. Pieces on different anchors never conflict.
for(int i=0;i<pieces.Count;i++)for(int j=i+1;j<pieces.Count;j++){var a=pieces[i];var b=pieces[j];if(a.AnchorId!=b.AnchorId)continue;
if(Rules.IsDeck(a)&&Rules.IsDeck(b)&&Near(Height(a),Height(b))&&InteriorOverlap(Footprint(a),Footprint(b))){reason="Floor and foundation pieces cannot overlap. Use snapping for a continuous floor.";return false;}
if(Rules.IsEdge(a)&&Rules.IsEdge(b)&&EdgeConflict(a,b)){reason="A wall or window already occupies that position.";return false;}
// Both argument orders are tried because these conflict tests are not symmetric.
if(StairwellConflict(a,b)||StairwellConflict(b,a)){reason="Leave the stairwell open; place the upper landing beside the top step.";return false;}
if(ColumnConflict(a,b)||ColumnConflict(b,a)){reason="Keep columns out of stairs and ramps.";return false;}
if(Rules.IsClimb(a)&&Rules.IsClimb(b)&&Near(Height(a),Height(b))&&InteriorOverlap(Footprint(a),Footprint(b))){reason="Stairs and ramps cannot overlap one another.";return false;}
if(Rules.IsRoof(a)&&Rules.IsRoof(b)&&Near(Height(a),Height(b))&&InteriorOverlap(Footprint(a),Footprint(b))){reason="Roof pieces cannot overlap.";return false;}}
// Support is established step by step. A piece is added once something already established holds
// it up. The pass repeats while it makes progress, so list order does not matter. Each anchor gets
// its own list, so Supports can skip filtering by anchor.
var established=new Dictionary<string,List<Piece>>();var pending=pieces.ToList();bool progressed;
do{progressed=false;for(int i=0;i<pending.Count;){var p=pending[i];if(!established.TryGetValue(p.AnchorId,out var list))established[p.AnchorId]=list=new List<Piece>();if(Supports(p,list,true)){list.Add(p);pending.RemoveAt(i);progressed=true;}else i++;}}while(progressed&&pending.Count>0);
if(pending.Count>0){reason="This needs a physically connected floor, wall or stair landing underneath.";return false;}
return true;
}
/// <summary>
/// Level-0 decks that are free-placed or at cell (0,0) act as roots. Basement decks need a snapped
/// ground Floor at the same cell. Every other kind needs the listed support from pieces already in
/// the established list.
/// </summary>
static bool Supports(Piece p,IReadOnlyList<Piece> established,bool sameAnchor)
{
    if(Rules.IsDeck(p)&&Rules.IsBasement(p))return established.Any(s=>s.AnchorId==p.AnchorId&&s.Kind==PieceKind.Floor&&s.Level==0&&!s.FreePlaced&&s.X==p.X&&s.Z==p.Z);
    if(p.Kind==PieceKind.DeliverySpot)return p.Level==0;
    if(Rules.IsDeck(p)&&p.Level==0&&(p.FreePlaced||(p.X==0&&p.Z==0)))return true;
    // When sameAnchor is false, the candidates are first filtered to the piece's anchor.
    IReadOnlyList<Piece> candidates=sameAnchor?established:established.Where(s=>s.AnchorId==p.AnchorId).ToArray();
    var position=Rules.LocalPosition(p);
    // Decks at the piece's own height, used as ground for entrances, edges, climbs and columns.
    var supports=candidates.Where(s=>Rules.IsDeck(s)&&Near(Height(s),position.Y));
    // A deck is held by one of four things. These are a side-adjoining deck at its height or the
    // top landing of a climb. They also include a full wall or a column whose top reaches the
    // deck.
    if(Rules.IsDeck(p))return supports.Any(s=>Adjoins(Footprint(s),Footprint(p)))||candidates.Any(s=>Rules.IsClimb(s)&&Near(Height(s)+3,position.Y)&&LandingTouches(s,p))||candidates.Any(s=>(Rules.IsFullWall(s)&&Near(Height(s)+3,position.Y)&&SegmentTouchesRect(Edge(s),Footprint(p)))||(s.Kind==PieceKind.SupportColumn&&Near(Height(s)+3,position.Y)&&Contains(Footprint(p),Rules.LocalPosition(s).X,Rules.LocalPosition(s).Z)));
    // An entrance must be at level 0. Its far end, 2 units ahead, must be fully covered by decks
    // at its height.
    if(Rules.IsEntrance(p))return p.Level==0&&Covered(End(p,2,p.Kind==PieceKind.NarrowStairs?1:2),supports);
    if(Rules.IsEdge(p))return Covered(Edge(p),supports)||OnWalls(Edge(p),candidates.Where(s=>Rules.IsFullWall(s)&&Near(Height(s)+3,position.Y)));
    // Sunken stairs hang from the level above. Their top end must be covered by decks 3 units
    // higher. None of those decks may overlap the stairwell itself.
    if(Rules.IsSunkenStairs(p)){var decks=candidates.Where(s=>Rules.IsDeck(s)&&Near(Height(s),position.Y+3)).ToArray();return Covered(End(p,2,p.Kind==PieceKind.NarrowStairs?1:2),decks)&&!decks.Any(s=>InteriorOverlap(Footprint(s),Footprint(p)));}
    // The foot of a climb, just under 2 units behind its centre, must rest on decks.
    if(Rules.IsClimb(p))return Covered(End(p,-1.95f,p.Kind==PieceKind.NarrowStairs?.95f:1.95f),supports);
    if(p.Kind==PieceKind.SupportColumn)return supports.Any(s=>Contains(Footprint(s),position.X,position.Z));
    if(p.Kind==PieceKind.StairRailing)return candidates.Any(s=>Rules.RailingFits(p,s));
    // A squared horizontal distance of 400.01 or less to any deck counts as support.
    if(Rules.IsGardenPatch(p))return candidates.Any(s=>Rules.IsDeck(s)&&(Rules.LocalPosition(s).X-position.X)*(Rules.LocalPosition(s).X-position.X)+(Rules.LocalPosition(s).Z-position.Z)*(Rules.LocalPosition(s).Z-position.Z)<=400.01f);
    // Measures from the same point 1.8 units in front as SwitchContact. Here a single height of
    // +1.2 must fall within the wall.
    if(p.Kind==PieceKind.LightSwitch){var o=Rules.Rotate(0,1.8f,p.Rotation);float x=position.X+o.x,z=position.Z+o.z;return candidates.Any(s=>Rules.IsFullWall(s)&&Height(s)<=position.Y+1.2f&&Height(s)+3>=position.Y+1.2f&&PointSegmentDistanceSquared(x,z,Edge(s))<=.06300099f);}
    if(Rules.IsRoof(p))return candidates.Any(s=>Rules.IsFullWall(s)&&Near(Height(s)+3,position.Y)&&SegmentTouchesRect(Edge(s),Footprint(p)))||candidates.Any(s=>s.Kind==PieceKind.SupportColumn&&Near(Height(s)+3,position.Y)&&Contains(Footprint(p),Rules.LocalPosition(s).X,Rules.LocalPosition(s).Z))||candidates.Any(s=>Rules.IsRoof(s)&&Near(Height(s),position.Y)&&Adjoins(Footprint(s),Footprint(p)));
    return false;
}
static float Height(Piece p)=>Rules.LocalPosition(p).Y;static bool Near(float a,float b)=>Math.Abs(a-b)<=JoinTolerance;
/// <summary>
/// By default the half-extents are 2 by 2, so the footprint is a 4-unit tile. Narrow stairs are 1
/// along the local X axis, and columns are 0.25. Long driveways move 2 units backward and widen to
/// 4. An odd rotation swaps the two axes.
/// </summary>
static Rect Footprint(Piece p){var position=Rules.LocalPosition(p);float length=p.Kind==PieceKind.NarrowStairs?1:p.Kind==PieceKind.SupportColumn?.25f:2;float width=p.Kind==PieceKind.SupportColumn?.25f:2;if(Rules.IsLongDriveway(p)){var offset=Rules.Rotate(0,-2,p.Rotation);position.X+=offset.x;position.Z+=offset.z;width=4;}if((p.Rotation&1)!=0)(length,width)=(width,length);return new(position.X,position.Z,length,width);}
static Segment Edge(Piece p)=>End(p,2,2);
/// <summary>
/// Gives a segment located forward units ahead of the centre and spanning ±halfWidth sideways,
/// rotated by the piece. Edge gives the tile side 2 units ahead.
/// </summary>
static Segment End(Piece p,float forward,float halfWidth){var position=Rules.LocalPosition(p);var left=Rules.Rotate(-halfWidth,forward,p.Rotation);var right=Rules.Rotate(halfWidth,forward,p.Rotation);return new(position.X+left.x,position.Z+left.z,position.X+right.x,position.Z+right.z,position.Y);}
static bool Contains(Rect r,float x,float z,float tolerance=JoinTolerance)=>Math.Abs(x-r.X)<=r.HalfX+tolerance&&Math.Abs(z-r.Z)<=r.HalfZ+tolerance;
/// <summary>
/// Overlap must exceed the tolerance on both axes. Rectangles that only touch at an edge or corner
/// do not count.
/// </summary>
static bool InteriorOverlap(Rect a,Rect b)=>Math.Min(a.X+a.HalfX,b.X+b.HalfX)-Math.Max(a.X-a.HalfX,b.X-b.HalfX)>JoinTolerance&&Math.Min(a.Z+a.HalfZ,b.Z+b.HalfZ)-Math.Max(a.Z-a.HalfZ,b.Z-b.HalfZ)>JoinTolerance;
/// <summary>
/// The rectangles must touch along a side with a shared length greater than the tolerance. For
/// example, tiles at X=0 and X=4 with the same Z give dx=4=2+2 and dz=0, so they adjoin. A
/// corner-only touch fails.
/// </summary>
static bool Adjoins(Rect a,Rect b){var dx=Math.Abs(a.X-b.X);var dz=Math.Abs(a.Z-b.Z);return(Math.Abs(dx-a.HalfX-b.HalfX)<=JoinTolerance&&dz<a.HalfZ+b.HalfZ-JoinTolerance)||(Math.Abs(dz-a.HalfZ-b.HalfZ)<=JoinTolerance&&dx<a.HalfX+b.HalfX-JoinTolerance);}
internal static bool AdjacentDecks(Piece a,Piece b)=>a.AnchorId==b.AnchorId&&Near(Height(a),Height(b))&&Adjoins(Footprint(a),Footprint(b));
/// <summary>
/// Copies the roof and rotates the copy to the given direction, leaving the original unchanged, so
/// Edge yields that side. The side is covered by two sources. One is room-sealing walls one storey
/// below on the same line. The other is adjacent roofs lying beyond that boundary.
/// </summary>
internal static bool RoofBoundaryCovered(Piece roof,int direction,IReadOnlyList<Piece> roofs,IReadOnlyList<Piece> walls){var probe=roof.Copy();probe.Rotation=direction;var edge=Edge(probe);bool horizontal=Near(edge.Z1,edge.Z2);float start=horizontal?Math.Min(edge.X1,edge.X2):Math.Min(edge.Z1,edge.Z2),end=horizontal?Math.Max(edge.X1,edge.X2):Math.Max(edge.Z1,edge.Z2);var spans=new List<(float,float)>();
foreach(var wall in walls)if(wall.AnchorId==roof.AnchorId&&Rules.SealsRoom(wall)&&Near(Height(wall)+3,Height(roof))){var w=Edge(wall);if(Near(w.Z1,w.Z2)==horizontal&&Near(horizontal?w.Z1:w.X1,horizontal?edge.Z1:edge.X1))spans.Add(horizontal?(Math.Min(w.X1,w.X2),Math.Max(w.X1,w.X2)):(Math.Min(w.Z1,w.Z2),Math.Max(w.Z1,w.Z2)));}
// The sign test keeps only roofs on the outward side of the boundary. The product with the forward
// direction must be positive.
foreach(var other in roofs)if(other.Id!=roof.Id&&AdjacentDecks(roof,other)){var f=Footprint(other);var d=Rules.Forward(direction);float otherCoord=horizontal?f.Z:f.X,boundary=horizontal?edge.Z1:edge.X1;if((otherCoord-boundary)*(horizontal?d.dz:d.dx)>0&&Near(Math.Abs(otherCoord-boundary),horizontal?f.HalfZ:f.HalfX))spans.Add(horizontal?(f.X-f.HalfX,f.X+f.HalfX):(f.Z-f.HalfZ,f.Z+f.HalfZ));}
return IntervalsCover(start,end,spans);}
/// <summary>
/// Only floors whose rectangle contains the segment's line within tolerance add their extent along
/// that line.
/// </summary>
static bool Covered(Segment span,IEnumerable<Piece> floors){bool horizontal=Near(span.Z1,span.Z2);float start=horizontal?Math.Min(span.X1,span.X2):Math.Min(span.Z1,span.Z2),end=horizontal?Math.Max(span.X1,span.X2):Math.Max(span.Z1,span.Z2);var spans=new List<(float,float)>();foreach(var p in floors){var f=Footprint(p);float coordinate=horizontal?span.Z1:span.X1,center=horizontal?f.Z:f.X,half=horizontal?f.HalfZ:f.HalfX;if(Math.Abs(coordinate-center)>half+JoinTolerance)continue;spans.Add(horizontal?(f.X-f.HalfX,f.X+f.HalfX):(f.Z-f.HalfZ,f.Z+f.HalfZ));}return IntervalsCover(start,end,spans);} 
/// <summary>
/// Only walls that are parallel and on the same line contribute their span.
/// </summary>
static bool OnWalls(Segment span,IEnumerable<Piece> walls){bool horizontal=Near(span.Z1,span.Z2);float start=horizontal?Math.Min(span.X1,span.X2):Math.Min(span.Z1,span.Z2),end=horizontal?Math.Max(span.X1,span.X2):Math.Max(span.Z1,span.Z2);var spans=new List<(float,float)>();foreach(var wall in walls){var s=Edge(wall);if(Near(s.Z1,s.Z2)!=horizontal)continue;float coordinate=horizontal?s.Z1:s.X1;if(!Near(coordinate,horizontal?span.Z1:span.X1))continue;spans.Add(horizontal?(Math.Min(s.X1,s.X2),Math.Max(s.X1,s.X2)):(Math.Min(s.Z1,s.Z2),Math.Max(s.Z1,s.Z2)));}return IntervalsCover(start,end,spans);} 
/// <summary>
/// Sorts the intervals and sweeps a reached point forward. Gaps up to the tolerance are allowed.
/// For example, range 0..4 with spans (0,2) and (2.01,4) succeeds. An empty list always fails.
/// </summary>
static bool IntervalsCover(float start,float end,List<(float Start,float End)> intervals){float reached=start;foreach(var span in intervals.OrderBy(v=>v.Start)){if(span.End<reached-JoinTolerance)continue;if(span.Start>reached+JoinTolerance)return false;reached=Math.Max(reached,span.End);if(reached>=end-JoinTolerance)return true;}return false;}
/// <summary>
/// Assumes axis-aligned segments. The segment's line must lie within the rectangle plus tolerance.
/// Its shared length with the rectangle must exceed 0.1, so a corner touch fails.
/// </summary>
static bool SegmentTouchesRect(Segment s,Rect r)=>Near(s.X1,s.X2)?Math.Abs(s.X1-r.X)<=r.HalfX+JoinTolerance&&Math.Min(Math.Max(s.Z1,s.Z2),r.Z+r.HalfZ)-Math.Max(Math.Min(s.Z1,s.Z2),r.Z-r.HalfZ)>.1f:Math.Abs(s.Z1-r.Z)<=r.HalfZ+JoinTolerance&&Math.Min(Math.Max(s.X1,s.X2),r.X+r.HalfX)-Math.Max(Math.Min(s.X1,s.X2),r.X-r.HalfX)>.1f;
static bool LandingTouches(Piece climb,Piece deck){var land=End(climb,2,climb.Kind==PieceKind.NarrowStairs?1:2);var r=Footprint(deck);return SegmentTouchesRect(land,r)&&!InteriorOverlap(Footprint(climb),r);}
/// <summary>
/// Here h means the segment runs along Z. Pieces must have the same parity and be collinear. They
/// conflict only if they share length and their heights, set per kind, overlap by more than the
/// tolerance.
/// </summary>
static bool EdgeConflict(Piece a,Piece b){float HeightOf(Piece q) => q.Kind==PieceKind.HalfWall?1.36f:q.Kind==PieceKind.Railing?1.05f:q.Kind==PieceKind.Fence?1.6f:Rules.IsRoofInfill(q)?1.25f:3f;if((a.Rotation&1)!=(b.Rotation&1))return false;var sa=Edge(a);var sb=Edge(b);bool h=Near(sa.X1,sa.X2);if(!Near(h?sa.X1:sa.Z1,h?sb.X1:sb.Z1))return false;float low=Math.Max(Height(a),Height(b));float high=Math.Min(Height(a)+HeightOf(a),Height(b)+HeightOf(b));float overlap=h?Math.Min(Math.Max(sa.Z1,sa.Z2),Math.Max(sb.Z1,sb.Z2))-Math.Max(Math.Min(sa.Z1,sa.Z2),Math.Min(sb.Z1,sb.Z2)):Math.Min(Math.Max(sa.X1,sa.X2),Math.Max(sb.X1,sb.X2))-Math.Max(Math.Min(sa.X1,sa.X2),Math.Min(sb.X1,sb.X2));return overlap>JoinTolerance&&high-low>JoinTolerance;}
/// <summary>
/// Blocks a deck or roof one storey up that would cover a stair's opening.
/// </summary>
static bool StairwellConflict(Piece stair,Piece cover)=>Rules.IsStairs(stair)&&(Rules.IsDeck(cover)||Rules.IsRoof(cover))&&Near(Height(stair)+3,Height(cover))&&InteriorOverlap(Footprint(stair),Footprint(cover));
static bool ColumnConflict(Piece column,Piece climb)=>column.Kind==PieceKind.SupportColumn&&Rules.IsClimb(climb)&&Math.Min(Height(column)+3,Height(climb)+3)-Math.Max(Height(column),Height(climb))>JoinTolerance&&InteriorOverlap(Footprint(column),Footprint(climb));
/// <summary>
/// Projects the point onto the segment, clamped to its ends. A zero-length segment measures to its
/// first endpoint.
/// </summary>
static float PointSegmentDistanceSquared(float x,float z,Segment s){float dx=s.X2-s.X1,dz=s.Z2-s.Z1,lenSq=dx*dx+dz*dz;float t=lenSq>0?Math.Clamp(((x-s.X1)*dx+(z-s.Z1)*dz)/lenSq,0,1):0;float cx=x-s.X1-t*dx,cz=z-s.Z1-t*dz;return cx*cx+cz*cz;}
}
