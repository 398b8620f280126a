// 모든 AX 이름공간을 한 번씩 선언해 두어, 두 프로젝트의 전역 using이 언제나 풀리게 합니다.
namespace AX.Shot { }
namespace AX.Ui { }
namespace AX.Ui.Shell { }
namespace AX.Base { }
namespace AX.Base.UI { }
namespace AX.Tools { }
namespace AX.Opt { }
namespace PELTAVIA.Diag { }
namespace EVRARO.Shot { }
