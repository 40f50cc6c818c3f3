using System;
using System.Text;

namespace Melretro.SQLsafe.Shared.Compatibility
{
    /// <summary>
    /// This version of the license is used prior to ANANKE in order to allow old product
    /// license keys to be decoded and transformed into the new product license keys.
    /// </summary>
    public sealed class PreAnankeLicense
    {
		/// <summary>
		/// Gets the server of this system license.
		/// </summary>
		/// <value>a string representation of the server.</value>
		public string Server { get { return _server; } }

		/// <summary>
		/// Gets the product of this system license.
		/// </summary>
		/// <value>a string representation of the product.</value>
		public PreAnankeProduct Product { get { return _product; } }

        /// <summary>
        /// True only when the string given to the single-argument constructor names the
        /// SQLsafe_Enterprise product, in any case. The three-argument constructor always leaves it
        /// false.
        /// </summary>
        public bool IsEnterprise { get { return _isEnterprise; } }


		/// <summary>
		/// Creates a system license of this type based on the license key provided.
		/// </summary>
		/// <param name="licenseKey"> a string representation of the license string.</param>
		public PreAnankeLicense(string licenseKey)
        {
            // Parsing must run first because the enterprise check below reads the product it
            // creates. Any parse failure surfaces as a SQLsafeException.
            ParseLicenseString(licenseKey);

            if (_product.ProductName != null && string.Compare(_product.ProductName, "SQLsafe_Enterprise", true) == 0)
            {
                _isEnterprise = true;
            }
        }


		/// <summary>
		/// Creates a system license of this type based on the string value of the server, product, and license key.
		/// </summary>
		/// <param name="server">a string representation of the server.</param>
		/// <param name="product">a string representation of the product.</param>
		/// <param name="key">a string representation of the license key.</param>
		public PreAnankeLicense(string server, string product, string key)
		{
			// Nothing is parsed or checked here. IsValid later recomputes the key from server and
			// product and compares it with key.
			_server = server;
			_productString = product;
            _product = new PreAnankeProduct(product);
			_licenseKey = key;
		}

        #region Private Data

        private string _server;
        private PreAnankeProduct _product;


        private string _productString;
        private string _licenseKey;
        private readonly bool _isEnterprise;


        #endregion

        #region Public Methods

        /// <summary>
		/// Determines whether the current system license is currently valid.
		/// </summary>
		/// <returns>a boolean value to indicate whether the current system license is valid.</returns>
		public bool IsValid()
		{
            // A license that is not enterprise must name the plain SQLsafe product, in any case,
            // or it is rejected before any key is computed.
            if (!_isEnterprise && (_product.ProductName == null || string.Compare(_product.ProductName, "SQLsafe", true) != 0))
            {
                return false;
            }

			// The expected key comes from the server and the raw product text, so a change of one
			// character in either gives a different key.
			string _key = this.EncryptKey( _server, _productString );

			// Equals is an ordinal, case-sensitive match. An expired product fails even when the
			// key matches.
			if ( _key.Equals( _licenseKey ) && !_product.HasExpired() )
			{
				return true;
			}
			else
			{
				return false;
			}
		}

        /// <summary>
        /// Returns whether or not the license is a trial license.
        /// </summary>
        /// <returns></returns>
        public bool IsTrialLicense()
        {
            // if expire date has less than 2 weeks, 14 days, then trial is assumed
            if ((_product.ExpirationDate - DateTime.Now).Days <= 14)
            {
                // TimeSpan.Days truncates toward zero, so 14 days and 23 hours still counts here.
                // An expiry already past gives a negative count, which also counts as a trial.
                return true;
            }
            else
            {
                return false;
            }
        }



        /// <summary>
        /// Returns whether or not the license is a permanent license.
        /// </summary>
        /// <returns></returns>
        public bool IsPermanentLicense()
        {
            // an expiration year of 2999 marks a permanent license
            if (_product.ExpirationDate.Year == 2999)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
		/// Breaks a license string into its component parts.
		/// </summary>
		/// <param name="licenseString">a string representation of the license string.</param>
		private void ParseLicenseString(string licenseString)
		{
			// Parse Server
			try
			{
				// The string is three name=value pairs joined by '&': server, product, key. The
				// server is the text after the first '=' and before the first '&'. With no '&',
				// Substring gets a negative length and throws, and the catch below rewraps that.
				_server = licenseString.Substring(0, licenseString.IndexOf("&") );
				// With no '=' in the segment, IndexOf gives -1 and the whole segment is kept.
				_server = _server.Substring( _server.IndexOf("=") + 1);
			}
			catch (Exception anyEx)
			{
				throw new SQLsafeException( "Error parsing license string for server.", anyEx );
			}

			// Parse Product
			string _productPart1;

			try
			{
				// Everything after the first '&'. It is reused below to find the key.
				_productPart1 = licenseString.Substring(licenseString.IndexOf("&") + 1);
				_productString = _productPart1.Substring(0, _productPart1.IndexOf("&"));
				_productString = _productString.Substring( _productString.IndexOf( "=" ) + 1 );

				// The product constructor throws on malformed text, so it stays inside this try to
				// be rewrapped.
				_product = new PreAnankeProduct( _productString );
			}
			catch (Exception anyEx)
			{
				throw new SQLsafeException( "Error parsing license string for product.", anyEx );
			}
			
			// Parse License Key
			try
			{
				// The key is everything after the second '&'. Any further '&' or '=' after its
				// first '=' stays part of the key.
				_licenseKey = _productPart1.Substring( _productPart1.IndexOf( "&" ) + 1 );
				_licenseKey = _licenseKey.Substring( _licenseKey.IndexOf( "=" ) + 1 );
			}
			catch (Exception anyEx)
			{
				throw new SQLsafeException( "Error parsing license key.", anyEx );
			}
		}


		/// <summary>
		/// Encryption algorithm to create the license key.
		/// </summary>
		/// <param name="server">server name.</param>
		/// <param name="product">product name.</param>
		/// <returns></returns>
		private string EncryptKey ( string server, string product )
		{
			// Only the server characters are encoded. The product text only chooses which ordering
			// of the alphabet is used.
			int randomIndex = this.RetrieveRandomIndex( server, product );

			string listBase = this.CreateMappingString( randomIndex );

			StringBuilder encryptor = new StringBuilder();

			char[] listArray = listBase.ToCharArray();
			char[] encArray = server.ToCharArray();
			char[] mapped = new char[1];

			for ( int c=0; c < encArray.Length; c++ )
			{
				mapped[0] = encArray[c];

				int cIndex = listBase.IndexOf( mapped[0] );

				if ( cIndex >= 0 )
				{
					// The mapping string always holds 70 characters, so adding 35 and wrapping at
					// 70 moves a character halfway round. Doing the step twice gives back the
					// original character.
					cIndex += 35; //---Offset the mapping

					if ( cIndex >= 70 )
					{
						cIndex = cIndex - 70;
					}

					encryptor.Append( listArray[cIndex] );
				}
				else
				{
					// Characters outside the 70-character alphabet, such as '\' or '_', pass
					// through unchanged.
					encryptor.Append( mapped[0] );
				}
			}

			return encryptor.ToString();
		}


		/// <summary>
		/// Using the string length of the license and the product values 
		/// 
		/// </summary>
		/// <param name="licVal"></param>
		/// <param name="productVal"></param>
		/// <returns></returns>
		private int RetrieveRandomIndex( string licVal, string productVal )
		{
			int licIndex = 0;
			int productIndex = 0;
			
			char[] licArr = licVal.ToCharArray();
			char[] productArr = productVal.ToCharArray();

			// Each sum adds the UTF-16 code units of its string.
			for ( int i=0; i < licArr.Length; i++ )
			{
				licIndex = licIndex + licArr[i];
			}

			for ( int j=0; j < productArr.Length; j++ )
			{
				productIndex = productIndex + productArr[j];
			}

			// Example: sums 10 and 3 give 10*3+3 = 33, and 33 % 40 = 33. Large sums can overflow
			// int in an unchecked build and go negative. A negative remainder is then raised to 2
			// below.
			int retIndex = (licIndex * productIndex) + productIndex;

			retIndex = retIndex % 40;

			// The result always lies between 2 and 39, inside the range CreateMappingString
			// accepts.
			if ( retIndex < 2 )
			{
				retIndex = 2;
			}
			return retIndex;
		}

		
		/// <summary>
		/// Create a mapping string that is based on a randomIndex generated from 
		/// 
		/// </summary>
		/// <param name="randomIndex"></param>
		/// <returns></returns>
		private string CreateMappingString( int randomIndex )
		{
			// The index is clamped to 2..40. An index of 1 would return the alphabet unchanged.
			if ( randomIndex < 2 )
			{
				randomIndex = 2;
			}

			if ( randomIndex > 40 )
			{
				randomIndex = 40;
			}

			StringBuilder baseString = new StringBuilder();

			// The alphabet is '0'-'9', then '@' and 'A'-'Z', then 'a'-'z', then seven symbols: 10
			// + 27 + 26 + 7 = 70 characters, the size EncryptKey's offset depends on.
			for ( int a=48; a <= 57; a++ )
			{
				baseString.Append( (char)a );
			}
			for ( int b=64; b <= 90; b++ )
			{
				baseString.Append( (char)b );
			}
			for ( int c=97; c <= 122; c++ )
			{
				baseString.Append( (char)c );
			}

			baseString.Append( '#' );
			baseString.Append( '$' );
			baseString.Append( '%' );
			baseString.Append( '-' );
			baseString.Append( '.' );
			baseString.Append( '*' );
			baseString.Append( '^' );

			string sourceString = baseString.ToString();

			StringBuilder retString = new StringBuilder();

			// This reads the alphabet in columns of width randomIndex. With 2 it takes every even
			// position, then every odd one. The result is a reordering of the same 70 characters.
			for ( int j=0; j < randomIndex; j++ )
			{
				for ( int i=0; i < sourceString.Length; i++ )
				{
					if ( (i % randomIndex) == j )
					{
						retString.Append( sourceString.Substring( i, 1 ) );
					}
				}
			}

			return retString.ToString();
		}
        #endregion
    }
}
