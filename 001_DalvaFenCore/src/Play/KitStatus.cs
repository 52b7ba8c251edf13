namespace DalvaFen.Core.Play;
