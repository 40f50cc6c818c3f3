using System;

namespace Melretro.SQLsafe.Shared.Compatibility
{
    /// <summary>
    /// This is here to assist the ANANKE licensing routine in converting pre-ANANKE license keys into
    /// ANANKE license keys.  It parses out the pre-ANANKE product license key and provides
    /// some limited tools for working with it.
    /// </summary>
    public sealed class PreAnankeProduct
    {
		private readonly string _productName;

		/// <summary>
		/// Gets the product name.
		/// </summary>
		/// <value>name of the SQLsafe product the current license covers.</value>
        internal string ProductName { get { return _productName; } }  

		/// <summary>
		/// Gets the expire date.
		/// </summary>
		/// <value>date as string of when the product and current license expire.</value>
        public DateTime ExpirationDate { get { return _expirationDate; } }   


		/// <summary>
		/// Expects at least four '.'-separated fields: name.skipped.yyyyMMdd.rest. The name is the
		/// text before the first '.'. A missing '.' makes Substring throw
		/// ArgumentOutOfRangeException, which the caller wraps.
		/// </summary>
		internal PreAnankeProduct( string productString )
		{
			//---Get just the name of the product
			_productName = productString.Substring( 0, productString.IndexOf(".") );

			//---Get the expiration date of the license---
			string expStr = productString.Substring( productString.IndexOf(".") + 1);
			expStr = expStr.Substring( expStr.IndexOf( "." ) + 1 );

			//---We should now be at the actual time string---
			string expTime = expStr.Substring(0, expStr.IndexOf( "." ));

			_expirationDate = PreAnankeProduct.ConvertExpireTime( expTime );

		}


        /// <summary>
        /// Converts a string representation of license expire date into a datetime object/format.
        /// </summary>
        /// <param name="expireTime"></param>
        /// <returns></returns>
        internal static DateTime ConvertExpireTime(string expireTime)
		{
			//--Get the year---
			string year = expireTime.Substring( 0, 4 );
			//---Get the month---
			string month = expireTime.Substring( 4, 2 );
			//---Get the day----
			string day = expireTime.Substring( 6, 2 );

			// Only the first eight characters are read, and a shorter string throws. A month or
			// day out of range makes the DateTime constructor throw ArgumentOutOfRangeException.
			DateTime expTime = new DateTime( int.Parse( year ), int.Parse( month ), int.Parse( day ) );

			return expTime;
		}




        /// <summary>
        /// Returns true and indicates the product has expired.
        /// </summary>
        public bool HasExpired() 
        {
            // The expiry is midnight at the start of the stored date, so a license counts as
            // expired for all of its expiration day.
            if (_expirationDate.CompareTo(DateTime.Now) < 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private DateTime _expirationDate;
    }
}
