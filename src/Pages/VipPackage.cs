/*
 * A bindable membership plan for the purchase page: its server id, name, price, artwork paths and
 * the discount figures derived from the price. Each setter returns early when the value is
 * unchanged, comparing strings ordinally and numbers with ==. Otherwise it raises PropertyChanged
 * through Stylet's NotifyOfPropertyChange, so bindings refresh only on real changes.
 * VIPViewModel.GetPackage fills each instance once, and VIPViewModel compares instances by
 * reference.
 */
using Stylet;

namespace GifMake.Pages
{
    public class VipPackage : PropertyChangedBase
    {
        /// <summary>
        /// Server id of the plan. GetPaymentQRAsync sends it as pack_id and compares it with
        /// olPageId to skip a repeat request for the plan already pending.
        /// </summary>
        public int Id
        {
            get => id;
            set
            {
                if (id == value)
                    return;
                id = value;
                NotifyOfPropertyChange(() => Id);
            }
        }

        public string Name
        {
            get => name;
            set
            {
                if (string.Equals(name, value, System.StringComparison.Ordinal))
                    return;
                name = value;
                NotifyOfPropertyChange(() => Name);
            }
        }

        /// <summary>
        /// Parsed from the server's total_price string; GetPaymentQRAsync multiplies it by 100 for
        /// the SDK amount. Because == is used, a NaN price raises a change on every set.
        /// </summary>
        public double Price
        {
            get => price;
            set
            {
                if (price == value)
                    return;
                price = value;
                NotifyOfPropertyChange(() => Price);
            }
        }

        public string Abgimg
        {
            get => abgimg;
            set
            {
                if (string.Equals(abgimg, value, System.StringComparison.Ordinal))
                    return;
                abgimg = value;
                NotifyOfPropertyChange(() => Abgimg);
            }
        }

        public string Bgimg
        {
            get => bgimg;
            set
            {
                if (string.Equals(bgimg, value, System.StringComparison.Ordinal))
                    return;
                bgimg = value;
                NotifyOfPropertyChange(() => Bgimg);
            }
        }

        public string Icon
        {
            get => icon;
            set
            {
                if (string.Equals(icon, value, System.StringComparison.Ordinal))
                    return;
                icon = value;
                NotifyOfPropertyChange(() => Icon);
            }
        }

        /// <summary>
        /// OriginalPrice and Savemoney are plain values set alongside Price in GetPackage; changing
        /// Price later does not recompute them.
        /// </summary>
        public double OriginalPrice
        {
            get => originalPrice;
            set
            {
                if (originalPrice == value)
                    return;
                originalPrice = value;
                NotifyOfPropertyChange(() => OriginalPrice);
            }
        }

        public double Savemoney
        {
            get => savemoney;
            set
            {
                if (savemoney == value)
                    return;
                savemoney = value;
                NotifyOfPropertyChange(() => Savemoney);
            }
        }

        public string Discount
        {
            get => discount;
            set
            {
                if (string.Equals(discount, value, System.StringComparison.Ordinal))
                    return;
                discount = value;
                NotifyOfPropertyChange(() => Discount);
            }
        }

        private int id;

        private string name;

        private double price;

        private string abgimg;

        private string bgimg;

        private string icon;

        private double originalPrice;

        private double savemoney;

        private string discount;
    }


}
