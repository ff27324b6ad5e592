/*
 * Sorts ListView rows by the text of one column and serves as a ListView's item sorter. The
 * comparer holds the sort column, the direction and a fallback compare mode. An optional
 * per-column mode array overrides that mode each time two rows are compared. Setting Column to the
 * column that is already selected flips the direction, so repeated clicks on one header toggle
 * between ascending and descending.
 */
using System;
using System.Collections;
using System.Web;

namespace YoutubeNet
{
	//ListViewプロパティ
	public class ListViewItemComparer :IComparer
	{
		private int _column;
		private System.Windows.Forms.SortOrder _order; 
		public int Column
		{
			get {return _column;}
			set
			{
				//既に同じカラムがセットされていた場合はSortOrderを反転する
				if(_column == value)
				{
					// Only Ascending and Descending swap; an order of None stays None. The new
					// column is stored in either case.
					if(_order == System.Windows.Forms.SortOrder.Ascending)
					{
						_order = System.Windows.Forms.SortOrder.Descending;
					}
					else if(_order == System.Windows.Forms.SortOrder.Descending)
					{
						_order = System.Windows.Forms.SortOrder.Ascending;
					}
				}
				_column = value;
			}
		}
		public System.Windows.Forms.SortOrder Order
		{
			get {return _order;}
			set {_order = value;}
		}

		//それぞれの列ごとでソートの仕方を変える ***********************************************************************
		public enum ComparerMode 
		{
			String, 
			Integer,
			DateTime
		}

		private ComparerMode _mode;
		public ComparerMode Mode
		{
			get {return _mode;}
			set {_mode = value;}
		}

		private ComparerMode[] _columnModes;
		public ComparerMode[] ColumnModes
		{
			set {_columnModes = value;}
		}

		public ListViewItemComparer( int col, System.Windows.Forms.SortOrder ord, ComparerMode cmod )
		{
			_column = col;
			_order = ord;
			_mode = cmod;
		}

		public ListViewItemComparer()
		{
			_column = 0;
			_order = System.Windows.Forms.SortOrder.Ascending;
			_mode = ComparerMode.String;
		}

		public int Compare(object x, object y)
		{
			int c = 0;
			System.Windows.Forms.ListViewItem ix = (System.Windows.Forms.ListViewItem)x;
			System.Windows.Forms.ListViewItem iy = (System.Windows.Forms.ListViewItem)y;

			ComparerMode mode = _mode;
			if(_columnModes != null && _columnModes.Length > _column)
			{
				// The per-column mode holds for this comparison alone; columns beyond the array's
				// length keep the fallback mode.
				mode = _columnModes[_column];
			}

			switch(mode)
			{
				case ComparerMode.String:
					c = String.Compare( ix.SubItems[ _column ].Text,
						iy.SubItems[ _column ].Text );
					break;
				case ComparerMode.Integer:
					// Both cells must parse as integers. For "12" against "3" this gives 9, so 12
					// sorts after 3, whereas String mode would put "12" first.
					c = int.Parse( ix.SubItems[ _column ].Text ) -
						int.Parse( iy.SubItems[ _column ].Text );
					break;
				case ComparerMode.DateTime:
					c = DateTime.Compare(
						DateTime.Parse( ix.SubItems[ _column ].Text ),
						DateTime.Parse( iy.SubItems[ _column ].Text ) );
					break;
			}

			// Descending negates the result, and None makes every pair compare equal.
			if( _order == System.Windows.Forms.SortOrder.Descending )
			{
				c = -c;
			}
			else if(_order == System.Windows.Forms.SortOrder.None)
			{
				c = 0;
			}

			return c;	
		}
	}
}
