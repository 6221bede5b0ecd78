namespace BelraRex.Ui.Models;
