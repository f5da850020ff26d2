/*
 * Holds an integer crop rectangle (left, top, width, height) alongside the full resolution, a flag
 * for whether a crop is set, and a normalised crop rectangle. Each notifying property raises its
 * change event only on a real change. Square mode ties Width and Height together. While
 * IsSquareSize is set, setting either one sets the other to the same value, and switching the mode
 * on shrinks both to the smaller side.
 */
using System;
using System.Linq;
using System.Waf.Foundation;
using System.Windows;

namespace Common.Tools
{
    public class CropViewModel : Model
    {
        private Size _fullResolution;
        private int _left;
        private int _top;
        private int _width;
        private int _height;
        private bool _isCropDefined;
        private bool _isSquareSize;

        public CropViewModel()
        {
            IsCropDefined = false;
        }

        public Size FullResolution
        {
            get { return _fullResolution; }
            set
            {
                if (_fullResolution != value)
                {
                    _fullResolution = value;
                    RaisePropertyChanged("FullResolution");
                }
            }
        }
        public int Left
        {
            get { return _left; }
            set
            {
                if (_left != value)
                {
                    _left = value;
                    RaisePropertyChanged("Left");
                }
            }
        }
        public int Top
        {
            get { return _top; }
            set
            {
                if (_top != value)
                {
                    _top = value;
                    RaisePropertyChanged("Top");
                }
            }
        }
        public int Width
        {
            get { return _width; }
            set
            {
                if (_width != value)
                {
                    _width = value;
                    // Example: with Height 3, setting Width to 5 sets Height to 5, whose setter
                    // calls Width again. That call finds 5 already stored and does nothing, so the
                    // back-and-forth stops after one round. Height's change event is raised before
                    // Width's.
                    if (_isSquareSize)
                        Height = value;

                    RaisePropertyChanged("Width");
                }
            }
        }
        public int Height
        {
            get { return _height; }
            set
            {
                if (_height != value)
                {
                    _height = value;
                    if (_isSquareSize)
                        Width = value;
                    RaisePropertyChanged("Height");
                }
            }
        }
        public bool IsCropDefined
        {
            get { return _isCropDefined; }
            set
            {
                if (_isCropDefined != value)
                {
                    _isCropDefined = value;
                    RaisePropertyChanged("IsCropDefined");
                }
            }
        }
        public bool IsSquareSize
        {
            get { return _isSquareSize; }
            set
            {
                if (_isSquareSize != value)
                {
                    _isSquareSize = value;
                    if (_isSquareSize)
                    {
                        // Example: 300 wide by 200 high becomes 200 by 200. Width's setter already
                        // sets Height, so the next line finds nothing to change.
                        Width = Math.Min(Width, Height);
                        Height = Width;
                    }
                    RaisePropertyChanged("IsSquareSize");
                }
            }
        }
        /// <summary>
        /// A plain auto-property that raises no change notification and is set independently of
        /// Left, Top, Width and Height.
        /// </summary>
        public Rect NormalizedCrop { get; set; }
    }
}
