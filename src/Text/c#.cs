/*
 * Declares shapes that report an area, a point and a color, and a Drawing that keeps its shapes in
 * a list. Add stores a shape and raises Changed through the handler field behind the event's
 * accessors, TotalArea sums areas, and Run adds a circle and prints the total of all shapes.
 */
using System;
using System.Collections.Generic;

namespace Samples.Shapes
{
    public enum Color
    {
        Red,
        Green,
        Blue
    }

    public interface IShape
    {
        double Area();
    }

    public struct Point
    {
        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public class Drawing
    {
        private List<IShape> shapes = new List<IShape>();
        private EventHandler changed;

        public class Circle : IShape
        {
            private double radius;

            public Circle(double radius)
            {
                this.radius = radius;
            }

            public double Area()
            {
                return Math.PI * radius * radius;
            }
        }

        public Drawing(Color background)
        {
            Background = background;
        }

        public Color Background { get; set; }

        public event EventHandler Changed
        {
            add { changed += value; }
            remove { changed -= value; }
        }

        public void Add(IShape shape)
        {
            shapes.Add(shape);
            if (changed != null)
                changed(this, EventArgs.Empty);
        }

        public double TotalArea(int count)
        {
            double total = 0;
            // Stops at count or at the list's end, whichever comes first: with 3 shapes,
            // TotalArea(10) sums all 3, and a count of 0 or less gives 0.
            for (int i = 0; i < count && i < shapes.Count; i++)
                total += shapes[i].Area();
            return total;
        }

        public void Run(int x)
        {
            Add(new Circle(x));
            Console.WriteLine(TotalArea(shapes.Count));
        }
    }
}
