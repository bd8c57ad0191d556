namespace Ixtavex.Revit;

using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Ixtavex.Core;

public static partial class Print
{
	static Element MakeRun(Ctx c, JsonObject o)
	{
		var doc = c.Doc;
		var level = c.LevelOf(o["level"]);
		var type = c.Type(o) as MEPCurveType
			?? throw new KeyNotFoundException($"{o["type"]} is not a pipe, duct, tray or conduit type");
		var text = o["size"]?.GetValue<string>()
			?? throw Bad("a run needs its size: \"100\" round, \"400x200\" rectangular (mm)");
		var size = Route.Size(text);
		var path = o["path"].AsArray().Select(p => c.Xy(p, level.ProjectElevation + c.Ft(p[2])!.Value)).ToList();
		// fittings need their system: a pipe's or a duct's, looked up from the
		// type and the name the plan gives; trays and conduits have none
		var system = type is CableTrayType or ConduitType ? null
			: Route.SystemType(doc, type, o["system"]?.GetValue<string>(), null);
		var domain = type is PipeType or FlexPipeType ? Domain.DomainPiping
			: type is DuctType or FlexDuctType ? Domain.DomainHvac : Domain.DomainCableTrayConduit;
		// a junction point may be a member of the plan that has been printed
		// already: the member is used where it stands (the run joins it) and
		// the point is set back so the run meets its end
		var cls = system is null ? "" : ((MEPSystemType)doc.GetElement(system)).SystemClassification.ToString();
		// classifications that may join any system.
		var any = new[] { "", "Global", "Fitting", "OtherPipe", "OtherAir", "UndefinedSystemType", "UndefinedSystemClassification" };
		var plugs = new Connector[2];
		var main = new Element[2];
		var held = new string[2];
		foreach (var (name, y, at) in new[] { ("from", 0, path[0]), ("to", 1, path[^1]) })
		{
			// the member the run starts or ends on, by its id: a part of this
			// plan or a member printed earlier
			if ((held[y] = o[name]?.GetValue<string>()) is string from)
			{
				var found = c.Find(from);
				var whole = found is MEPCurve ? Whole(c, Parts(c, from, found)) : [found];
				var caps = whole
					.Where(x => x is FamilyInstance f && f.MEPModel is MechanicalFitting mf && mf.PartType == PartType.Cap
						&& Route.Ends(f).Any(k => k.Origin.DistanceTo(at) < Near))
					.Select(x => x.Id).ToList();
				if (caps?.Count > 0) // a cap on that end comes off: the run joins the end it closed
				{
					doc.Delete(caps);
					// the deleted caps are no longer valid objects and are dropped.
					whole = whole.Where(x => x.IsValidObject).ToList();
				}
				foreach (var x in whole) c.Whose[x.Id] = from;
				// the way runs from this end into the plan, toward its neighbouring point.
				var way = (path[y == 0 ? 1 : path.Count - 2] - at).Normalize();
				if (found is FamilyInstance fix) Inline(fix, way);
				var open = whole.SelectMany(Route.Ends).Where(k => !k.IsConnected && k.Domain == domain).ToList();
				// open ends facing against the run (dot below -0.99) sort last, then the nearest.
				// On a member that is not a run any matching end will do. On a run the end must be
				// at the point, or face the run's way with the point past it on its axis.
				plugs[y] = open.Where(k => found is MEPCurve || SystemName(k) == cls || any.Contains(SystemName(k)) || any.Contains(cls))
					.OrderBy(k => k.CoordinateSystem.BasisZ.DotProduct(way) < -0.99).ThenBy(k => k.Origin.DistanceTo(at))
					.FirstOrDefault(k => found is not MEPCurve || k.Origin.DistanceTo(at) < Near || k.CoordinateSystem.BasisZ.DotProduct(way) > 0.9999
						&& (at - k.Origin).DotProduct(way) > 0 // a face of the right way that the run goes beyond
						&& Line.CreateUnbound(k.Origin, way).Distance(at) < Near);
				// an open end found: the run starts or ends right on it
				if (plugs[y] is not null) path[y == 0 ? 0 : path.Count - 1] = plugs[y].Origin;
				else if (found is MEPCurve)
					// on a run the end lands on its tee there, else on the
					// piece of it that passes through
					main[y] = (Element)whole.OfType<FamilyInstance>()
						.FirstOrDefault(f => Route.Ends(f).Count() == 3
							&& ((LocationPoint)f.Location).Point.DistanceTo(at) < Near)
						?? whole.OfType<MEPCurve>()
						.FirstOrDefault(m => ((LocationCurve)m.Location).Curve.Distance(at) < Near)
						?? throw Bad($"{name} {from}: the end at [{at.X * MmPerFt:F0}, {at.Y * MmPerFt:F0}, {at.Z * MmPerFt:F0}] is on no piece of {from}");
				else
					// a member with no open end the run may join is an error
					throw Bad($"{name} {from}: it has no open end a {type.Name} on {cls} joins (one on {cls}, Global or Other); its open ends: {(open.Count == 0 ? "none" : string.Join(", ", open.Select(k => $"{k.Description} {SystemName(k)}".Trim())))}");
			}
		}
		// an end on equipment or a terminal (not a fitting) leaves straight
		// out of its face: unless the leg already goes that way, a corner is
		// put in 100 mm and its size past it
		foreach (var (i, own) in new[] { (path.Count - 1, plugs[1]), (0, plugs[0]) })
		{
			// the end goes before the start: both indexes were taken before any insert, and a
			// point put in at the start would shift the end's index by one.
			if (own?.Owner is not FamilyInstance {MEPModel: not MechanicalFitting} end) continue;
			var (width, height, _) = SizeOf(own);
			// a leg within about 0.8° of the face normal counts as already leaving straight. A 200
			// mm face puts the corner 300 mm out.
			if ((path[i == 0 ? 1 : i - 1] - own.Origin).Normalize().DotProduct(own.CoordinateSystem.BasisZ) < 0.9999)
				path.Insert(i == 0 ? 1 : i,
					own.Origin + own.CoordinateSystem.BasisZ * (100 / MmPerFt + Math.Max(width, height)));
		}
		var flexible = type is FlexPipeType or FlexDuctType;
		// a flexible run is one curve through all the points, a rigid one a
		// piece per leg
		var segs = flexible ? new List<MEPCurve> { Route.Sized(type is FlexPipeType
				? FlexPipe.Create(doc, system, type.Id, level.Id, path)
				: (MEPCurve)FlexDuct.Create(doc, system, type.Id, level.Id, path), type, size) }
			: path.Zip(path.Skip(1), (a, b) => Route.Create(doc, type, system, level.Id, a, b, size)).ToList();
		var mine = segs.ToList<Element>();
		var join = new List<(MEPCurve, XYZ)>();
		for (var i = 1; i < segs.Count; i++)
			mine.Add(Route.Bend(doc, Route.EndOf(segs[i - 1], path[i]), Route.EndOf(segs[i], path[i])));
		foreach (var (i, ours) in new[] { (0, Route.EndOf(segs[0], path[0])), (1, Route.EndOf(segs.Last(), path[^1])) })
			if (plugs[i] is Connector them && ours.Owner is FlexPipe or FlexDuct)
				them.ConnectTo(ours);
			else if (plugs[i] is Connector plug && Route.Differ(plug, ours) && ours.Owner is not (FlexPipe or FlexDuct))
				mine.Add(Neck(doc, plug, ours, type, system, level.Id, mine)); // a transition between them (an offset)
			else if (plugs[i] is Connector)
				mine.Add(Route.Join(doc, plugs[i], ours)); // joined straight to the open end
			else if (main[i] is FamilyInstance hold)
				c.Own(held[i]).AddRange(new[] { Refit(c, hold, ours) }.OfType<Element>().Select(x => x.UniqueId));
			else if (main[i] is MEPCurve trunk)
			{
				// the run lands on a piece of another: a wye at the angle the
				// plan gives, else a tee
				var way = ((Line)((LocationCurve)trunk.Location).Curve).Direction;
				// the trunk's direction is taken before the tee or wye splits it, so the pieces
				// left can be checked against it after regeneration.
				var joined = LagAs(trunk, Junction(c, o, trunk, () => ours.Owner is not (FlexPipe or FlexDuct)
					&& o["angle"]?.GetValue<double>() is double a && Math.Abs(a - 90) > 1e-6
					? Wye(doc, trunk, ours, system, a, mine) : Tee(doc, trunk, ours, mine)));
				c.Own(held[i]).AddRange(joined.Select(x => x.UniqueId));
				join.AddRange(joined.Concat([trunk]).OfType<MEPCurve>().Select(m => (m, way)));
			}
		var cap = o["settings"]?["cap"]?.ToString();
		// "first" caps only the start, "last" only the end, "true" both.
		if (cap is "true" or "first" or "last")
			mine.AddRange(Route.Cap(segs, new[] { path[0], path[^1] }.Where((p, i) => cap != (i == 0 ? "last" : "first")).ToArray()));
		Lag(c, o, [.. mine.OfType<Element>()], domain);
		c.Own(o["id"].GetValue<string>()).AddRange(mine.OfType<Element>().Select(x => x.UniqueId));
		// the fittings' trims only show in the pieces' curves after regeneration, and the checks
		// below read them.
		doc.Regenerate();
		// the fittings trim the pieces they join: a leg too short for them
		// ends up turned round or gone, and the print fails here rather than
		// leaving it behind
		for (var i = 0; i < path.Count - 1 && segs[0] is not (FlexPipe or FlexDuct); i++)
		{
			var leg = ((LocationCurve)segs[i].Location).Curve as Line;
			// a leg whose direction no longer agrees with its two points has been turned round.
			if (leg is null || leg.Direction.DotProduct(path[i + 1] - path[i]) <= 0)
				throw new JsonRpcDispatchException("REVIT.TOO_SHORT", $"leg {i + 1} is overrun by its fittings: put its corners further apart");
		}
		if (join.Any(b => ((LocationCurve)b.Item1.Location).Curve is not Line l || l.Direction.DotProduct(b.Item2) <= 0))
			throw new JsonRpcDispatchException("REVIT.TOO_SHORT", "its junction lands too near another junction or end of the run it joins: the piece left between them is overrun by their fittings: land it further along");
		return segs[0];
	}

	// a pipe or duct accessory standing free (two ends, neither joined) is
	// turned about its middle so the end that faces most along the run
	// faces it fully
	static void Inline(FamilyInstance f, XYZ way)
	{
		var ends = Route.Ends(f).ToList();
		if (ends.Count != 2 || ends.Any(k => k.IsConnected)
			|| f.Category.BuiltInCategory is not (BuiltInCategory.OST_PipeAccessory or BuiltInCategory.OST_DuctAccessory))
			return;
		// the end whose face points most along the run.
		var z = ends.Select(k => k.CoordinateSystem.BasisZ).OrderByDescending(v => v.DotProduct(way.Normalize())).First();
		var side = z.CrossProduct(way.Normalize()); // the axis it is turned about
		// the cross product is zero when that face already lies along the run's line.
		if (side.GetLength() < 1e-9) return; // already in line with the run
		var mid = (ends[0].Origin + ends[1].Origin) / 2;
		ElementTransformUtils.RotateElement(f.Document, f.Id,
			Line.CreateBound(mid, mid + side.Normalize()), z.AngleTo(way));
		// the ends' positions are read after this, so they must be brought up to date.
		f.Document.Regenerate();
	}
}
