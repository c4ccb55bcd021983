/*
 * Steps through a fixed series of guide screens, each shown as an image placed by a margin. The
 * constructor shows step 0. Each call to Next moves to the next image and margin; past the last
 * step it publishes a "Guide"/"Close" MsgHandle instead. Close publishes the same message at once,
 * so whoever handles that message closes the guide.
 */
using System;
using System.ComponentModel;
using System.Windows;
using GifMake.Util;
using Stylet;

namespace GifMake.Pages
{
    public class GuideViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Current step, from 0 up to posarr.Length - 1; it picks both the image file name and the
        /// margin.
        /// </summary>
        private int index;
        public string image;
        private Thickness pos;
        /// <summary>
        /// Taken from Stylet's IoC in the constructor; used only to publish the close message.
        /// </summary>
        private IEventAggregator @event;

        public string Image
        {
            get => image;
            set
            {
                if (string.Equals(image, value, StringComparison.Ordinal))
                {
                    return;
                }

                image = value;
                OnPropertyChanged(nameof(Image));
            }
        }

        public Thickness Pos
        {
            get => pos;
            set
            {
                if (pos == value)
                {
                    return;
                }

                pos = value;
                OnPropertyChanged(nameof(Pos));
            }
        }

        /// <summary>
        /// One margin per guide step, so there are ten steps; entry i goes with image i.
        /// </summary>
        private Thickness[] posarr = new Thickness[]
        {
            new Thickness(left: 462, 370, right: 462, 310),
            new Thickness(left: 169, 236, right: 755, 444),
            new Thickness(left: 275, 245, right: 649, 435),
            new Thickness(left: 589, 221, right: 335, 459),
            new Thickness(left: 733, 221, right: 191, 459),
            new Thickness(left: 246, 535, right: 678, 145),
            new Thickness(left: 343, 535, right: 581, 145),
            new Thickness(left: 342, 534, right: 582, 146),
            new Thickness(left: 142, 533, right: 782, 147),
            new Thickness(left: 292, 251, right: 632, 429),
        };

        public GuideViewModel()
        {
            index = 0;
            Image = $"/Imgs/yd/{index}.png";
            Pos = posarr[index];

            // Image and Pos are set before the aggregator is fetched, so the first step's values
            // are already in place when the constructor ends.
            @event = IoC.Get<IEventAggregator>();
        }

        #region INotifyPropertyChangedImplementation
        /// <summary>
        /// Implemented by hand because this class does not derive from a Stylet base class; setters
        /// raise it only when the value actually changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public void Next()
        {
            // On the last step, index stays at 9 and nothing else changes; only the close message
            // goes out.
            if (index == posarr.Length - 1)
            {
                @event.Publish(new MsgHandle() { Do = "Guide", Data = "Close" });
                return;
            }

            // For example, from index 3 the guide shows "/Imgs/yd/4.png" with posarr[4].
            index++;
            Image = $"/Imgs/yd/{index}.png";
            Pos = posarr[index];
        }

        public void Close()
        {
            @event.Publish(new MsgHandle() { Do = "Guide", Data = "Close" });
        }
    }
}
