// Stand-in for Autodesk Revit's RevitAPI.dll (Connector, ConnectorSet, ConnectorManager, MEPModel, ConnectorElement):
// own code written from the add-in's callers. A connector keeps its place in its owner's coordinates and is
// placed by the owner's transform (family instances) or at a curve end (ducts, pipes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum Domain { Undefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }

    public class Connector
    {
        readonly Func<Transform> _frame;      // world frame: Origin, BasisZ = direction
        readonly Action<XYZ> _moveTo;
        internal readonly List<Connector> Refs = new List<Connector>();

        internal Connector(Element owner, int id, Func<Transform> frame, Action<XYZ> moveTo, ConnectorProfileType shape, Domain domain)
        {
            Owner = owner; Id = id; _frame = frame; _moveTo = moveTo; Shape = shape; Domain = domain;
        }

        public Element Owner { get; }
        public int Id { get; }
        public ConnectorType ConnectorType { get; internal set; } = ConnectorType.End;
        public ConnectorProfileType Shape { get; internal set; }
        public Domain Domain { get; }
        internal double WidthValue, HeightValue, RadiusValue;
        internal Func<double> WidthGetter, HeightGetter, RadiusGetter;
        public double Width { get => WidthGetter?.Invoke() ?? WidthValue; set => WidthValue = value; }
        public double Height { get => HeightGetter?.Invoke() ?? HeightValue; set => HeightValue = value; }
        public double Radius { get => RadiusGetter?.Invoke() ?? RadiusValue; set => RadiusValue = value; }
        /// <summary>
        /// Always null in this stub, whereas Revit gives the MEP system the connector belongs to
        /// when it is part of one.
        /// </summary>
        public MEPSystem MEPSystem => null;

        public Transform CoordinateSystem => _frame();
        public XYZ Origin
        {
            get => _frame().Origin;
            set
            {
                if (_moveTo == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector cannot be moved.");
                _moveTo(value);
            }
        }

        public bool IsConnected => Refs.Any(r => r.Owner.IsValidObject);
        public ConnectorSet AllRefs { get { var s = new ConnectorSet(); foreach (var r in Refs.Where(r => r.Owner.IsValidObject)) s.Insert(r); return s; } }
        public bool IsConnectedTo(Connector other) => other != null && Refs.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (other == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            if (other == this || other.Owner == Owner) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Cannot connect a connector to itself.");
            if (Refs.Contains(other)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are already connected.");
            if (other.Domain != Domain) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are of different domains.");
            Refs.Add(other); other.Refs.Add(this);
            var doc = Owner.Document;
            doc?.Touch(Owner, () => { Refs.Remove(other); other.Refs.Remove(this); });
            doc?.Touch(other.Owner, null);
        }

        public void DisconnectFrom(Connector other)
        {
            if (other == null || !Refs.Contains(other)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not connected.");
            Refs.Remove(other); other.Refs.Remove(this);
            var doc = Owner.Document;
            doc?.Touch(Owner, () => { Refs.Add(other); other.Refs.Add(this); });
            doc?.Touch(other.Owner, null);
        }

        internal void DisconnectAll()
        {
            foreach (var r in Refs.ToList())
            {
                Refs.Remove(r); r.Refs.Remove(this);
                Owner.Document?.RecordUndo(() => { Refs.Add(r); r.Refs.Add(this); });
            }
        }
    }

    public class ConnectorSet : IEnumerable
    {
        readonly List<Connector> _items = new List<Connector>();
        public int Size => _items.Count;
        public bool Insert(Connector c) { if (_items.Contains(c)) return false; _items.Add(c); return true; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(_items);
    }

    public class ConnectorSetIterator : IEnumerator
    {
        readonly List<Connector> _items; int _i = -1;
        internal ConnectorSetIterator(List<Connector> items) { _items = items; }
        public object Current => _items[_i];
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() { _i = -1; }
    }

    public class ConnectorManager
    {
        internal readonly List<Connector> List = new List<Connector>();
        internal ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public ConnectorSet Connectors { get { var s = new ConnectorSet(); foreach (var c in List) s.Insert(c); return s; } }
    }

    public class MEPModel
    {
        internal MEPModel(FamilyInstance owner) { ConnectorManager = new ConnectorManager(owner); }
        public ConnectorManager ConnectorManager { get; }
    }

    public class MechanicalFitting : MEPModel { internal MechanicalFitting(FamilyInstance owner) : base(owner) { } }

    public class MEPSystem : Element { internal MEPSystem() { } }

    /// <summary>
    /// Elements cannot be added to this set, so it always enumerates nothing, unlike Revit's
    /// ElementSet, which is filled through Insert.
    /// </summary>
    public class ElementSet : IEnumerable
    {
        readonly List<Element> _items = new List<Element>();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    // A connector placed in a family document.
    public class ConnectorElement : Element
    {
        internal ConnectorElement() { }
        internal ConnectorData Data;
        public XYZ Origin => Data.Origin;
        public ConnectorProfileType Shape => Data.Shape;
        public Domain Domain => Data.Domain;
        public Transform CoordinateSystem => ConnectorFrames.Frame(XYZ.Zero, Data, Transform.Identity);
    }

    internal static class ConnectorFrames
    {
        // World frame of a family connector: its frame in the family (BasisZ = direction, BasisX the family's X where
        // possible) through the owner's transform, so the section turns with the instance.
        internal static Transform Frame(XYZ unused, ConnectorData d, Transform owner)
        {
            var lz = d.Direction.Normalize();
            var lx = Math.Abs(lz.X) < 0.999 ? (XYZ.BasisX - lz * lz.X).Normalize() : Plane.AnyPerpendicular(lz);
            var z = owner.OfVector(lz).Normalize();
            var x = owner.OfVector(lx).Normalize();
            var y = z.CrossProduct(x).Normalize();
            return new Transform(owner.OfPoint(d.Origin), x, y, z);
        }
    }
}
