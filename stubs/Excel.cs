// Stand-in for Microsoft.Office.Interop.Excel. Excel is the host program and is not rebuilt: this
// is a plain in-memory workbook with one sheet, holding only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Application()
        {
            this.ActiveWorkbook = new Workbook();
            this.ActiveSheet = new _Worksheet();
        }

        public object ActiveSheet { get; set; }

        public Workbook ActiveWorkbook { get; set; }
    }

    public class Workbook
    {
        public Workbook()
        {
            this.FullName = "Book1";
        }

        public string FullName { get; set; }
    }

    public class _Worksheet
    {
        internal readonly Dictionary<Tuple<int, int>, object> Values = new Dictionary<Tuple<int, int>, object>();
        internal readonly List<Range> Merged = new List<Range>();

        public _Worksheet()
        {
            this.Cells = new Range(this, 1, 1, int.MaxValue, int.MaxValue);
            this.Range = new RangeSelector(this);
        }

        /// <summary>
        /// The whole sheet.
        /// </summary>
        public Range Cells { get; private set; }

        /// <summary>
        /// Range[cell, cell]: the block between two cells.
        /// </summary>
        public RangeSelector Range { get; private set; }

        /// <summary>
        /// The block from the first to the last cell that holds a value; A1 on an empty sheet.
        /// </summary>
        public Range UsedRange
        {
            get
            {
                List<Tuple<int, int>> used = this.Values.Where(cell => cell.Value != null).Select(cell => cell.Key).ToList();
                if (used.Count == 0)
                {
                    return new Range(this, 1, 1, 1, 1);
                }
                return new Range(this, used.Min(cell => cell.Item1), used.Min(cell => cell.Item2), used.Max(cell => cell.Item1), used.Max(cell => cell.Item2));
            }
        }
    }

    public class RangeSelector
    {
        private readonly _Worksheet sheet;

        internal RangeSelector(_Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public Range this[object cell1, object cell2]
        {
            get
            {
                Range first = (Range)cell1;
                Range last = (Range)cell2;
                return new Range(this.sheet, first.Row, first.Column, last.LastRow, last.LastColumn);
            }
        }
    }

    public class Range
    {
        private readonly _Worksheet sheet;

        internal Range(_Worksheet sheet, int row, int column, int lastRow, int lastColumn)
        {
            this.sheet = sheet;
            this.Row = row;
            this.Column = column;
            this.LastRow = lastRow;
            this.LastColumn = lastColumn;
        }

        public int Row { get; private set; }

        public int Column { get; private set; }

        internal int LastRow { get; private set; }

        internal int LastColumn { get; private set; }

        /// <summary>
        /// Cells[row, column], counted from 1 at this range's top left.
        /// </summary>
        public Range this[int row, int column]
        {
            get
            {
                int r = this.Row + row - 1;
                int c = this.Column + column - 1;
                return new Range(this.sheet, r, c, r, c);
            }
        }

        /// <summary>
        /// A cell's value, or for a block a two-dimensional array counted from 1; setting a
        /// two-dimensional array fills the block from it, any other value fills every cell.
        /// </summary>
        public object Value2
        {
            get
            {
                object value;
                if (this.Row == this.LastRow && this.Column == this.LastColumn)
                {
                    this.sheet.Values.TryGetValue(Tuple.Create(this.Row, this.Column), out value);
                    return value;
                }
                Array block = Array.CreateInstance(typeof(object), new[] { this.LastRow - this.Row + 1, this.LastColumn - this.Column + 1 }, new[] { 1, 1 });
                for (int r = this.Row; r <= this.LastRow; r++)
                {
                    for (int c = this.Column; c <= this.LastColumn; c++)
                    {
                        this.sheet.Values.TryGetValue(Tuple.Create(r, c), out value);
                        block.SetValue(value, r - this.Row + 1, c - this.Column + 1);
                    }
                }
                return block;
            }
            set
            {
                Array block = value as Array;
                for (int r = this.Row; r <= this.LastRow; r++)
                {
                    for (int c = this.Column; c <= this.LastColumn; c++)
                    {
                        object cell = block != null ? block.GetValue(r - this.Row, c - this.Column) : value;
                        this.sheet.Values[Tuple.Create(r, c)] = cell;
                    }
                }
            }
        }

        public object ClearContents()
        {
            foreach (Tuple<int, int> cell in new List<Tuple<int, int>>(this.sheet.Values.Keys))
            {
                if (this.Contains(cell.Item1, cell.Item2))
                {
                    this.sheet.Values.Remove(cell);
                }
            }
            return true;
        }

        /// <summary>
        /// Formats here are the merged blocks.
        /// </summary>
        public object ClearFormats()
        {
            this.sheet.Merged.RemoveAll(merged => this.Contains(merged.Row, merged.Column));
            return true;
        }

        public void Merge()
        {
            this.sheet.Merged.Add(this);
        }

        private bool Contains(int row, int column)
        {
            return row >= this.Row && row <= this.LastRow && column >= this.Column && column <= this.LastColumn;
        }
    }
}
