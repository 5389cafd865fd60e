namespace ObnoRa.Core.Models;
