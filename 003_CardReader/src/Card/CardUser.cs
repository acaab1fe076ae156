/*
 * Holds who is behind a card: a user group fixed once at construction, an authorization flag that
 * starts false and can be changed later, and an optional PIN code.
 */
namespace CardReader.Card
{
    public class CardUser
    {
        public CardUserGroup usergroup
        {
            get
            {
                return this._usergroup;
            }
        }
        public bool authorized
        {
            get
            {
                return this._authorized;
            }
            set
            {
                this._authorized = value;
            }
        }

        public string PinCode
        {
            get { return this._PinCode; }
            set { this._PinCode = value; }
        }

        public CardUser(CardUserGroup usergroup)
        {
            this._usergroup = usergroup;
            this._authorized = false;
        }
        /// <summary>
        /// Chains to the one-argument constructor, so the authorization flag is still reset to
        /// false before the PIN is stored.
        /// </summary>
        public CardUser(CardUserGroup usergroup, string pincode): this(usergroup)
        {            
            this._PinCode = pincode;            
        }

        private CardUserGroup _usergroup;
        private bool _authorized;
        private string _PinCode;
    }
}
