/*
 * Attached properties that let markup give a Grid its rows or columns as one collection value, for
 * example a shared resource. Setting either property clears the grid's current definitions and
 * then adds each definition from the new list; setting it to null only clears them. The two small
 * list classes at the end are the collection types those properties take.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RestorePhotoLibrary.Controls
{
    #region RowDefinitions Attached Property
    public class GridUtils
    {
        public static readonly DependencyProperty RowDefinitionsProperty = DependencyProperty.RegisterAttached("RowDefinitions",
            typeof(RowDefinitionCollection),
            typeof(GridUtils),
            new PropertyMetadata(null, new PropertyChangedCallback(RowDefinitionsChanged)));

        public static RowDefinitionCollection GetRowDefinitions(DependencyObject obj)
        {
            return (RowDefinitionCollection)obj.GetValue(RowDefinitionsProperty);
        }


        public static void SetRowDefinitions(DependencyObject obj, RowDefinitionCollection value)
        {
            obj.SetValue(RowDefinitionsProperty, value);
        }

        /// <summary>
        /// The target is cast straight to Grid, so attaching this property to any other element
        /// throws InvalidCastException. Each definition is added as the same object, not a copy,
        /// and WPF lets a definition belong to only one grid at a time.
        /// </summary>
        private static void RowDefinitionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs ev)
        {
            Grid g = (Grid)d;
            RowDefinitionCollection newValue = ev.NewValue as RowDefinitionCollection;
            g.RowDefinitions.Clear();
            if (newValue != null)
                foreach (RowDefinition c in newValue)
                    g.RowDefinitions.Add(c);
        }
        #endregion

        #region ColumnDefinitions Attached Property
        public static readonly DependencyProperty ColumnDefinitionsProperty = DependencyProperty.RegisterAttached("ColumnDefinitions",
            typeof(ColumnDefinitionCollection),
            typeof(GridUtils),
            new PropertyMetadata(null, new PropertyChangedCallback(OnColumnDefinitionsChanged)));

        private static void OnColumnDefinitionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs ev)
        {
            Grid g = (Grid)d;
            ColumnDefinitionCollection newValue = ev.NewValue as ColumnDefinitionCollection;
            g.ColumnDefinitions.Clear();
            if (newValue != null)
                foreach (ColumnDefinition c in newValue)
                    g.ColumnDefinitions.Add(c);
        }

        /// <summary>
        /// The column accessors take a Grid, while the row accessors take any DependencyObject; in
        /// both cases the change callback needs a Grid.
        /// </summary>
        public static void SetColumnDefinitions(Grid element, ColumnDefinitionCollection value)
        {
            element.SetValue(ColumnDefinitionsProperty, value);
        }

        public static ColumnDefinitionCollection GetColumnDefinitions(Grid element)
        {
            return (ColumnDefinitionCollection)element.GetValue(ColumnDefinitionsProperty);
        }
        #endregion
    }

    /// <summary>
    /// This class has the same name as WPF's own collection type in System.Windows.Controls. Within
    /// this namespace the local class wins, so the attached properties take these plain lists and
    /// not the grid's own collections.
    /// </summary>
    public class ColumnDefinitionCollection : List<ColumnDefinition>
    {
    }

    public class RowDefinitionCollection : List<RowDefinition> { }
}
