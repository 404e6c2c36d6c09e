/*
 * Holds one stored buddy icon, with its hash and raw bytes, for either an account or one of that
 * account's contacts, and builds display images from the bytes only when they are first asked for.
 * GetAlphaImage converts and caches the full image, and GetThumbnailAlphaImage scales it down for
 * one size limit and caches that result too. Update and Dispose both drop the cached images so
 * they are rebuilt or released.
 */
using System;
using Prireria.JiveTalk;
using Prireria.DotNetUtils;
using Prireria.JiveTalk.View;

namespace Prireria.JiveTalk.Domain {
  public class BuddyIconData : IDisposable {
    AlphaImage _rawAlphaImage;
    AlphaImage _thumbnailAlphaImage;
    int _thumbnailSize;
    /// <summary>
    /// Positive once the icon has a database row, which is how IsSaved reads it.
    /// </summary>
    int _dbID;
    Account _account;
    Contact _contact;
    string _iconHash;
    byte[] _iconData;

    internal int DB_ID {
      get { return _dbID; }
      set { _dbID = value; }
    }

    internal bool IsSaved {
      get { return _dbID > 0; }
    }

    public Account Account {
      get { return _account; }
    }

    public Contact Contact {
      get { return _contact; }
    }

    public bool IsAccountBuddyIcon {
      get { return _contact == null; }
    }

    public bool IsBuddyBuddyIcon {
      get { return _contact != null; }
    }

    public IBuddyIconOwner Owner {
      get {
        return (_contact != null) ? (IBuddyIconOwner) _contact : (IBuddyIconOwner) _account;
      }
    }

    public string IconHash {
      get { return _iconHash; }
    }

    public byte[] IconData {
      get { return _iconData; }
    }

    public BuddyIconData(int id, IBuddyIconOwner owner, string hash, byte[] data) {
      _dbID = id;
      // A contact owner supplies its own account, so Account is set for both kinds of owner while
      // Contact is set only for contacts.
      _account = (owner is Account) ? (Account) owner : ((Contact) owner).Account;
      _contact = (owner is Contact) ? (Contact) owner : null;
      _iconHash = hash;
      _iconData = data;
    }

    public void Update(string iconHash, byte[] iconData) {
      _iconHash = iconHash;
      _iconData = iconData;
      ClearCachedImages();
    }

    internal void ClearCachedImages() {
      if (_rawAlphaImage != null) {
        _rawAlphaImage.Dispose();
        _rawAlphaImage = null;
      }
      if (_thumbnailAlphaImage != null) {
        _thumbnailAlphaImage.Dispose();
        _thumbnailAlphaImage = null;
      }
      _thumbnailSize = 0;
    }
    /// <summary>
    /// A failed conversion is logged and returns null; because the cache stays null, the next call
    /// tries the conversion again.
    /// </summary>
    public AlphaImage GetAlphaImage() {
      if (_rawAlphaImage == null) {
        try {
          _rawAlphaImage = ImageUtils.ToAlphaImage(IconData);
        } catch (Exception e) {
          Log.error("unable to convert to alpha image", e);
        }
      }
      return _rawAlphaImage;
    }

    public AlphaImage GetThumbnailAlphaImage(int sizeLimit) {
      // The cached thumbnail is reused only when the requested size limit matches the one it was
      // built for.
      if (_thumbnailAlphaImage == null || sizeLimit != _thumbnailSize) {
        try {
          // The thumbnail may be the raw image itself, which must stay alive, so only a separate
          // thumbnail object is disposed here.
          if (_thumbnailAlphaImage != null && _thumbnailAlphaImage != _rawAlphaImage) _thumbnailAlphaImage.Dispose();
          AlphaImage alpha = GetAlphaImage();
          if (alpha == null) {
            _thumbnailAlphaImage = null;
            _thumbnailSize = 0;
          } else {
            int larger = Math.Max(alpha.Width, alpha.Height);
            if (larger <= sizeLimit) {
              _thumbnailAlphaImage = _rawAlphaImage;
            } else {
              // Scales so the longer side equals the limit and keeps the aspect ratio: a 96x48
              // icon with limit 32 gives 32/96*96 = 32 by 32/96*48 = 16.
              uint w = (uint) (sizeLimit / (float) larger * alpha.Width);
              uint h = (uint) (sizeLimit / (float) larger * alpha.Height);
              _thumbnailAlphaImage = alpha.CreateThumbnail(w, h);
            }
            _thumbnailSize = sizeLimit;
          }
        } catch (Exception e) {
          Log.error("unable to get thumbnail", e);
          Log.error("reloading regular image");
          ClearCachedImages();
        }
      }

      return _thumbnailAlphaImage;
    }

    public override string ToString() {
      return "BuddyIcon: " + Owner + ", Hash=" + IconHash;
    }

    public void Dispose() {
      ClearCachedImages();
    }
  }
}
