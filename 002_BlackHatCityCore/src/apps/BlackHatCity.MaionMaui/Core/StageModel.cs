namespace BlackHatCity.Core;
